/*
 * Drives the mediator's stitching steps by hand, without a camera. Stitch sets the path, finds the
 * focal length from three scene captures, sets up the panorama for 320 by 240 frames and adds each
 * frame at its pan. The tests then finish, save and reload the panorama, map between angles and
 * panorama rectangles or clicks, and check the calls that must fail. A second mediator loads the
 * saved layout by its Uuid alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using CommonLib;
using CommonLib.Channels.Entities;
using PanoramaLayoutManaged;
using Xunit;

namespace PanoramaLayout.Tests
{
    public class PanoramaEngineTests
    {
        //pan 40 to 140 by 50 at tilt 0: the panorama spans pan 8 to 172 and tilt 24 to -24 at 2.5 pixels a degree
        private readonly Layout m_Layout = Scene.Start(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 40, 140, 0, 0, 50, 0);
        /// <summary>
        /// No request callback: nothing here moves a camera.
        /// </summary>
        private readonly PanoramaLayoutMediator m_Mediator = new PanoramaLayoutMediator(null);

        private PanoImage Stitch()
        {
            Assert.Equal(PanoramaLayoutMediator.PanoramaInfoErrorCode.NO_ERROR, m_Mediator.SetCreatePanoramaPath(m_Layout));
            List<PanoImage> lstPanoImg = new List<PanoImage> { Scene.Capture(40, 0), Scene.Capture(90, 0), Scene.Capture(140, 0) };
            // Works out the focal length from the three frames. A single frame fails, as the last
            // test shows.
            Assert.True(m_Mediator.CalculateFocalLength(lstPanoImg, 2, 50));
            // Sets up the panorama for the camera's 320 by 240 frames, the size AddSourceImage
            // then expects.
            Assert.True(m_Mediator.InitPanorama(m_Layout.m_PanoramaInfo, 320, 240));

            PanoSize Size = m_Mediator.GetPanoSize();
            // Sized from GetPanoSize at 4 bytes a pixel, BGRA as the camera captures.
            PanoImage PanoImg = new PanoImage { m_nWidth = Size.nWidth, m_nHeight = Size.nHeight, m_btFrame = new byte[Size.nWidth * Size.nHeight * 4] };
            for (int i = 0; i < lstPanoImg.Count; ++i)
                Assert.True(m_Mediator.AddSourceImage(lstPanoImg[i], 40 + 50 * i, 0, ref PanoImg));

            return PanoImg;
        }

        private string InfoPath()
        {
            return m_Mediator.GetFilePath() + @"\panoramalayout.txt";
        }

        [Fact]
        public void StitchesImagesWhereTheirAnglesFall()
        {
            PanoImage PanoImg = Stitch();
            // An empty buffer of the same size for GetPanoImage to fill. The same call writes the
            // info file.
            PanoImage Finished = new PanoImage { m_nWidth = PanoImg.m_nWidth, m_nHeight = PanoImg.m_nHeight, m_btFrame = new byte[PanoImg.m_btFrame.Length] };

            Assert.True(m_Mediator.GetPanoImage(Finished, InfoPath()));
            Assert.Equal(new[] { 410, 120 }, new[] { Finished.m_nWidth, Finished.m_nHeight });
            Assert.InRange(Scene.MeanDifference(Finished, 8, 24, 2.5), 0, 4);
            // The info file records the 64 degree horizontal field of view.
            Assert.Contains("HorFov=64", File.ReadAllLines(InfoPath()));
        }

        [Fact]
        public void LoadsSavedLayout()
        {
            PanoImage PanoImg = Stitch();
            // Saved and finished, so the layout's files exist for a new mediator.
            m_Mediator.SavePanoramaImage(PanoImg);
            Assert.True(m_Mediator.GetPanoImage(PanoImg, InfoPath()));

            PanoramaLayoutMediator Loader = new PanoramaLayoutMediator(null);
            // Loads by the layout's Uuid alone. An unknown Guid fails below.
            Assert.True(Loader.SetPanoramaInfo(m_Layout.Uuid));
            Assert.Equal(410, Loader.GetPanoSize().nWidth);
            // x 205 of a 410 view is 82 degrees from pan 8, so pan 90.
            Assert.Equal(90, Loader.GetCorrectedAngle(PanoImg, 205, 60, 410).horAngle, 0.01);
            Assert.False(new PanoramaLayoutMediator(null).SetPanoramaInfo(Guid.NewGuid()));
        }

        [Fact]
        public void MapsBetweenAnglesAndPanorama()
        {
            PanoImage PanoImg = Stitch();
            Rectangle Rect = new Rectangle();

            // Angle to rectangle and back must land within 0.3 degrees, with the zoom unchanged.
            Assert.True(m_Mediator.GetRectByPTZInfo(PanoImg, 90, 5, 2, ref Rect));
            PTZInfo PtzInfo = m_Mediator.GetPTZInfoByRect(Rect);
            Assert.Equal(90, PtzInfo.horAngle, 0.3);
            Assert.Equal(5, PtzInfo.verAngle, 0.3);
            Assert.Equal(2, PtzInfo.zoomRatio);

            //shown at half size, and clipped at the panorama's left edge
            PanoImage HalfImg = new PanoImage { m_nWidth = 205, m_nHeight = 60 };
            Assert.True(m_Mediator.GetRectByPTZInfo(HalfImg, 20, 0, 1, ref Rect));
            Assert.Equal(new Rectangle(0, 0, 55, 60), Rect);
            // A zoom below 1 gives no rectangle, and neither does pan 200, outside 8 to 172.
            Assert.False(m_Mediator.GetRectByPTZInfo(PanoImg, 90, 0, 0.5f, ref Rect));
            Assert.False(m_Mediator.GetRectByPTZInfo(PanoImg, 200, 0, 1, ref Rect));

            //a click on a view twice the panorama's width
            PTZInfo Clicked = m_Mediator.GetCorrectedAngle(PanoImg, 410, 95, 820);
            Assert.Equal(90, Clicked.horAngle, 0.01);
            Assert.Equal(5, Clicked.verAngle, 0.01);
        }

        [Fact]
        public void CeilingDomeTiltGrowsDownward()
        {
            Layout DomeLayout = Scene.Start(CHANNEL_SUB_TYPE.MEGA_DOME_PTZ_CAM, PTZ_INSTALL_TYPE.CEILING, 40, 140, 0, 20, 50, 20);
            Assert.Equal(PanoramaLayoutMediator.PanoramaInfoErrorCode.NO_ERROR, m_Mediator.SetCreatePanoramaPath(DomeLayout));
            // The field of view is given outright here, so InitPanorama succeeds without a focal
            // length.
            Assert.True(m_Mediator.InitPanorama(DomeLayout.m_PanoramaInfo, 320, 240, 64, 48));

            // Tilt 0 to 20 plus 48 degrees of view is 68 × 2.5 = 170 high. Its top row is tilt
            // -24, since on the ceiling tilt grows downward.
            PanoImage PanoImg = new PanoImage { m_nWidth = 410, m_nHeight = 170 };
            Assert.Equal(-24, m_Mediator.GetCorrectedAngle(PanoImg, 0, 0, 410).verAngle, 0.01);
        }

        [Fact]
        public void FailsWithoutFocalLengthOrOnWrongImageSize()
        {
            // No focal length yet, so InitPanorama fails.
            Assert.False(m_Mediator.InitPanorama(m_Layout.m_PanoramaInfo, 320, 240));
            Assert.False(m_Mediator.CalculateFocalLength(new List<PanoImage> { Scene.Capture(40, 0) }, 1, 50));

            PanoImage PanoImg = Stitch();
            PanoImage Small = new PanoImage { m_nWidth = 160, m_nHeight = 120, m_btFrame = new byte[160 * 120 * 4] };
            // A 160 by 120 frame does not match the 320 by 240 the panorama was set up for.
            Assert.False(m_Mediator.AddSourceImage(Small, 90, 0, ref PanoImg));
        }
    }
}
