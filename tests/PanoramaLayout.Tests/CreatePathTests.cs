/*
 * Checks how the mediator turns a layout's start and end angles and its steps into a path of
 * camera positions, and which layouts it rejects. No camera is used. The mediator gets a callback
 * that only records requests, or null where no request is sent. After MoveHomePanoramaCreatePath,
 * the path is read back one position at a time.
 */
using System.Collections.Generic;
using System.Drawing;
using CommonLib.Channels.Entities;
using CommonLib.Control;
using Xunit;
using ErrorCode = PanoramaLayout.PanoramaLayoutMediator.PanoramaInfoErrorCode;

namespace PanoramaLayout.Tests
{
    public class CreatePathTests
    {
        [Fact]
        public void LaysPathRowByRowUpToTheEnd()
        {
            //pan 0 to 110 by 50 leaves 10, tilt 0 to 20 by 20 gives two rows
            Layout PanoramaLayout = Scene.Start(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 0, 110, 0, 20, 50, 20);
            List<PtzCtrl> lstRequest = new List<PtzCtrl>();
            // Requests are only stored and never answered, so the path is stepped by hand below.
            PanoramaLayoutMediator Mediator = new PanoramaLayoutMediator((ref RequestObj ReqObj) => lstRequest.Add((PtzCtrl)ReqObj.m_lstData[0]));

            Assert.Equal(ErrorCode.NO_ERROR, Mediator.SetCreatePanoramaPath(PanoramaLayout));
            // The home position is the first request, so it starts the list of points.
            Mediator.MoveHomePanoramaCreatePath();
            List<Point> lstPath = new List<Point> { new Point((int)lstRequest[0].m_fPan, (int)lstRequest[0].m_fTilt) };
            while (true)
            {
                // IsEndOfPanoramaCreatePath is asked after each GetNextPanoramaCreatePath, so the
                // value fetched once the end is passed is dropped.
                CommonLib.PTZInfo Next = Mediator.GetNextPanoramaCreatePath();
                if (Mediator.IsEndOfPanoramaCreatePath())
                    break;
                lstPath.Add(new Point((int)Next.horAngle, (int)Next.verAngle));
            }

            // Each row steps by 50 and ends with a short step onto 110. The second row, at tilt
            // 20, starts again at pan 0.
            Assert.Equal(new[] { new Point(0, 0), new Point(50, 0), new Point(100, 0), new Point(110, 0),
                new Point(0, 20), new Point(50, 20), new Point(100, 20), new Point(110, 20) }, lstPath);
            // The home move applies its angles to the layout's own camera.
            Assert.Equal(PTZ_ACTION.APPLY_PARAM, lstRequest[0].m_nAction);
            Assert.Equal(PanoramaLayout.m_PanoramaInfo.m_nPanoramaCamGUID, lstRequest[0].Uuid);
        }

        [Fact]
        public void AutoModeSetsTheSteps()
        {
            // Steps of 0 with auto mode on. For pan 0 to 100 and tilt 0 to 20, 50 and 20 are
            // expected to be written into the layout.
            Layout PanoramaLayout = Scene.Start(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 0, 100, 0, 20, 0, 0);

            Assert.Equal(ErrorCode.NO_ERROR, new PanoramaLayoutMediator(null).SetCreatePanoramaPath(PanoramaLayout, true));
            Assert.Equal(50, PanoramaLayout.m_PanoramaInfo.m_nPanMoveValue);
            Assert.Equal(20, PanoramaLayout.m_PanoramaInfo.m_nTiltMoveValue);
        }

        [Theory]
        [InlineData(CHANNEL_SUB_TYPE.NONE, PTZ_INSTALL_TYPE.DESK, 0, 0, 50, 0, ErrorCode.INVALID_CAMERA_TYPE)]
        [InlineData(CHANNEL_SUB_TYPE.MEGA_DOME_PTZ_CAM, PTZ_INSTALL_TYPE.NONE, 0, 0, 50, 0, ErrorCode.INVALID_INSTALL_TYPE)]
        [InlineData(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, -10, 0, 50, 0, ErrorCode.INVALID_PAN_RANGE)]
        [InlineData(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 0, -50, 50, 0, ErrorCode.INVALID_TILT_RANGE)]
        [InlineData(CHANNEL_SUB_TYPE.MEGA_DOME_PTZ_CAM, PTZ_INSTALL_TYPE.CEILING, 0, -20, 50, 0, ErrorCode.INVALID_TILT_RANGE)]
        [InlineData(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 0, 0, 30, 0, ErrorCode.INVALID_PAN_MOVE)]
        [InlineData(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 0, 0, 50, 10, ErrorCode.INVALID_TILT_MOVE)]
        public void RejectsWrongCameraOrAngles(CHANNEL_SUB_TYPE nSubType, PTZ_INSTALL_TYPE nInstType, int nStartPan, int nStartTilt, int nPanMove, int nTiltMove, ErrorCode nExpected)
        {
            // Pan end 100 and tilt end 20 stay fixed, and only the camera, install, starts and
            // steps vary. A desk start tilt of -50 and a ceiling dome's -20 are both rejected. So
            // are a pan step of 30 and a tilt step of 10, while 50 and 0 pass in the other cases.
            Layout PanoramaLayout = Scene.Start(nSubType, nInstType, nStartPan, 100, nStartTilt, 20, nPanMove, nTiltMove);

            Assert.Equal(nExpected, new PanoramaLayoutMediator(null).SetCreatePanoramaPath(PanoramaLayout));
        }
    }
}
