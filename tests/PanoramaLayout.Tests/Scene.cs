using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using CommonLib;
using CommonLib.Channels.Entities;
using CommonLib.Control;
using PanoramaExample;
using PtzDevice;
using Xunit;

//the tests share the program's start (CommUtil, DataCenter)
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PanoramaLayout.Tests
{
    //The program's start as the tests need it, and a scene picture whose smooth texture repeats nowhere
    public static class Scene
    {
        /// <summary>
        /// Built once and shared by every test and every camera.
        /// </summary>
        public static readonly Bitmap Picture = MakePicture();

        //B, G, R at pan and elevation in degrees
        public static int[] At(double dPan, double dUp)
        {
            // Each channel stays within 128 ± 110, which is 18 to 238, so casting to a byte needs
            // no clamping.
            return new[]
            {
                (int)(128 + 60 * Math.Cos((dPan + dUp) * 0.19) + 50 * Math.Cos(dPan * 0.047 - dUp * 0.13)),
                (int)(128 + 60 * Math.Sin(dUp * 0.29) + 50 * Math.Cos(dPan * 0.113)),
                (int)(128 + 60 * Math.Sin(dPan * 0.31) + 50 * Math.Sin(dUp * 0.23 + dPan * 0.07)),
            };
        }

        //pan 0 to 360 across, elevation +90 to -90 down, 5 pixels a degree
        private static Bitmap MakePicture()
        {
            Bitmap Picture = new Bitmap(1800, 900, PixelFormat.Format32bppArgb);
            byte[] btPicture = new byte[1800 * 900 * 4];
            for (int i = 0; i < btPicture.Length; i += 4)
            {
                // Pixel i/4 is in column i/4 % 1800 and row i/4 / 1800. Sampling at the pixel
                // centre and dividing by 5 gives degrees, and elevation counts down from +90.
                int[] Color = At((i / 4 % 1800 + 0.5) / 5, 90 - (i / 4 / 1800 + 0.5) / 5);
                btPicture[i] = (byte)Color[0];
                btPicture[i + 1] = (byte)Color[1];
                btPicture[i + 2] = (byte)Color[2];
                btPicture[i + 3] = 255;
            }

            BitmapData Data = Picture.LockBits(new Rectangle(0, 0, 1800, 900), ImageLockMode.WriteOnly, Picture.PixelFormat);
            // Rows of 1800 pixels at 4 bytes each have no padding, so a single copy fills the
            // bitmap.
            Marshal.Copy(btPicture, 0, Data.Scan0, btPicture.Length);
            Picture.UnlockBits(Data);
            return Picture;
        }

        //The program's start, for a camera of that type and install
        public static Layout Start(CHANNEL_SUB_TYPE nSubType, PTZ_INSTALL_TYPE nInstType, int nStartPan, int nEndPan, int nStartTilt, int nEndTilt, int nPanMove, int nTiltMove)
        {
            Camera PanoramaCam = new Camera { Uuid = Guid.NewGuid(), ChannelSubType = nSubType, m_nInstType = nInstType };
            // Every test writes to the same temp folder, which is one more reason tests must not
            // run in parallel.
            return Program.Start(Path.Combine(Path.GetTempPath(), "PanoramaLayoutTests"), PanoramaCam, new[] { nStartPan, nEndPan, nStartTilt, nEndTilt, nPanMove, nTiltMove });
        }

        //the desk camera's picture at pan, tilt
        public static PanoImage Capture(float fPan, float fTilt)
        {
            // Request invokes del_Response on a new thread, so a null delegate would throw there.
            // An empty handler avoids that.
            PtzCamera Device = new PtzCamera(Picture, PTZ_INSTALL_TYPE.DESK) { del_Response = ResObj => { } };
            RequestObj ReqObj = new RequestObj(REQ_TYPE.PTZ);
            ReqObj.m_lstData.Add(new PtzCtrl { m_nCommand = PTZ_COMMAND.ABS, m_nAction = PTZ_ACTION.APPLY_PARAM, m_fPan = fPan, m_fTilt = fTilt, m_fZoom = 1 });
            Device.Request(ref ReqObj);
            // The camera moves during Request itself, so the capture already shows the new
            // position.
            return Device.Capture();
        }

        //Mean difference of a desk panorama's pixels from the scene at the same angles
        public static double MeanDifference(PanoImage PanoImg, double dLeftPan, double dTopTilt, double dPixelPerDegree)
        {
            long nDiff = 0;
            int nCount = 0;
            for (int y = 0; y < PanoImg.m_nHeight; y += 3)
            {
                for (int x = 0; x < PanoImg.m_nWidth; x += 3)
                {
                    int[] Color = At(dLeftPan + (x + 0.5) / dPixelPerDegree, dTopTilt - (y + 0.5) / dPixelPerDegree);
                    for (int i = 0; i < 3; ++i)
                        nDiff += Math.Abs(PanoImg.m_btFrame[(y * PanoImg.m_nWidth + x) * 4 + i] - Color[i]);
                    nCount += 3;
                }
            }

            // An empty image gives 0/0 in double, which is NaN, and that fails any InRange check.
            return (double)nDiff / nCount;
        }
    }
}
