using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.Channels.Entities;
using CommonLib.Control;
using PanoramaExample;
using PtzDevice;
using Xunit;

namespace PanoramaLayout.Tests
{
    //The mediator joined to the camera stand-in as the example joins them
    public class CreateLayoutTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own camera, empty
        /// queues and a zero capture count.
        /// </summary>
        private readonly PtzCamera m_Device = new PtzCamera(Scene.Picture, PTZ_INSTALL_TYPE.DESK);
        private readonly ConcurrentQueue<bool> m_queEnd = new ConcurrentQueue<bool>();
        private readonly ConcurrentQueue<PanoProgressInfo.ProgressStatus> m_queProgress = new ConcurrentQueue<PanoProgressInfo.ProgressStatus>();
        /// <summary>
        /// Captures can run on several threads, hence Interlocked in Watch.
        /// </summary>
        private int m_nCapture = 0;

        private void Watch(PanoramaLayoutMediator Mediator)
        {
            // The handlers are in place before the path is set and creation starts, so no report
            // is missed.
            Mediator.del_EndCreatePanoLayout = bSuccess => m_queEnd.Enqueue(bSuccess);
            Mediator.del_SendProgressInfo = Progress =>
            {
                // Only reports at 100 percent are kept, so a status such as END_JOB counts only
                // once its step is complete.
                if (Progress.nPerProgress == 100)
                    m_queProgress.Enqueue(Progress.progressStat);
            };
            // The delegate already set is read before it is replaced. The wrapper calls it, so a
            // capture still reaches the camera and only a count is added.
            PanoramaLayoutMediator.DeleImageCapture Capture = Mediator.del_ImageCapture;
            Mediator.del_ImageCapture = nCamUID =>
            {
                Interlocked.Increment(ref m_nCapture);
                return Capture(nCamUID);
            };
        }

        //a path of two positions ends where the focal length is found
        [Theory]
        [InlineData(false, 140, 410)]
        [InlineData(true, 140, 410)]
        [InlineData(false, 90, 285)]
        public void CreatesPanoramaLayout(bool bUseAutoCreateMode, int nEndPan, int nWidth)
        {
            // Pan 40 to nEndPan by 50 at tilt 0. The auto-mode case works out its own steps.
            Layout PanoramaLayout = Scene.Start(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 40, nEndPan, 0, 0, 50, 0);
            PanoramaLayout.m_PanoramaInfo.m_fHorFov = m_Device.HOR_FOV;
            PanoramaLayout.m_PanoramaInfo.m_fVerFov = m_Device.VER_FOV;
            PanoramaLayoutMediator Mediator = Program.Join(m_Device);
            Watch(Mediator);

            Assert.Equal(PanoramaLayoutMediator.PanoramaInfoErrorCode.NO_ERROR, Mediator.SetCreatePanoramaPath(PanoramaLayout, bUseAutoCreateMode));
            Mediator.StartCreatePanoramaLayout(PanoramaLayout, m_Device.FRAME_WIDTH, m_Device.FRAME_HEIGHT);
            // Waits up to 60 seconds for the END_JOB report at 100 percent.
            Assert.True(SpinWait.SpinUntil(() => m_queProgress.Contains(PanoProgressInfo.ProgressStatus.END_JOB), 60000));
            // The first end report must be a success.
            Assert.True(m_queEnd.First());

            Bitmap PanoramaMap = new Bitmap(Mediator.GetFilePath() + @"\PanoramaMap.jpg");
            PanoImage PanoImg = new PanoImage { m_nWidth = PanoramaMap.Width, m_nHeight = PanoramaMap.Height, m_btFrame = Mediator.ConvertBGRAImage(PanoramaMap) };
            // Frames hold 320 pixels for 64 degrees, 5 a degree, and the map holds 2.5. Pan 40 to
            // 140 covers pan 8 to 172, so 164 × 2.5 = 410. Pan 40 to 90 covers 8 to 122, giving
            // 285. Tilt ±24 gives 48 × 2.5 = 120.
            Assert.Equal(new[] { nWidth, 120 }, new[] { PanoImg.m_nWidth, PanoImg.m_nHeight });
            // Every third pixel is compared with the scene from pan 8, tilt 24, at 2.5 pixels a
            // degree. A mean of up to 6 per channel passes.
            Assert.InRange(Scene.MeanDifference(PanoImg, 8, 24, 2.5), 0, 6);
        }

        [Fact]
        public void StopEndsCreation()
        {
            // Pan 40 to 190 gives positions 40, 90, 140 and 190, more than are reached before the
            // stop.
            Layout PanoramaLayout = Scene.Start(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 40, 190, 0, 0, 50, 0);
            PanoramaLayoutMediator Mediator = Program.Join(m_Device);
            Watch(Mediator);
            //stopped when the first two pictures are in
            int nStop = 0;
            // Replaces Watch's progress handler. Interlocked.Exchange lets only the first report,
            // on whatever thread it comes, call the stop.
            Mediator.del_SendProgressInfo = Progress =>
            {
                if (Interlocked.Exchange(ref nStop, 1) == 0)
                    Mediator.StopCreatePanoramaLayout();
            };

            Mediator.SetCreatePanoramaPath(PanoramaLayout);
            Mediator.StartCreatePanoramaLayout(PanoramaLayout, m_Device.FRAME_WIDTH, m_Device.FRAME_HEIGHT);
            //the stop's report, then the one for the camera's answer to the move that was under way
            Assert.True(SpinWait.SpinUntil(() => m_queEnd.Count >= 2, 30000));
            // No end report may be a success.
            Assert.DoesNotContain(true, m_queEnd);
            // Exactly the two pictures taken before the stop. A third would mean creation went on.
            Assert.Equal(2, m_nCapture);
        }

        //the camera stops off the first position asked for: 5 degrees in pan is moved again, 1 in tilt is taken
        [Theory]
        [InlineData(5, 0, new float[] { 40, 40, 90, 140 })]
        [InlineData(0, 1, new float[] { 40, 90, 140 })]
        public void MovesAgainWhenAnsweredOffPosition(float fPanOff, float fTiltOff, float[] Pans)
        {
            Layout PanoramaLayout = Scene.Start(CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, PTZ_INSTALL_TYPE.DESK, 40, 140, 0, 0, 50, 0);
            List<float> lstPan = new List<float>();
            // The mediator's requests go through this callback, which records the pans and shifts
            // the first move before the camera sees it.
            PanoramaLayoutMediator Mediator = new PanoramaLayoutMediator((ref RequestObj ReqObj) =>
            {
                PtzCtrl Ptz = (PtzCtrl)ReqObj.m_lstData[0];
                lock (lstPan)
                {
                    // Each APPLY_PARAM request adds its pan, a repeat of the same position
                    // included.
                    if (Ptz.m_nAction == PTZ_ACTION.APPLY_PARAM)
                        lstPan.Add(Ptz.m_fPan);
                    // Only the first move is changed, so the camera answers from pan 45 or tilt 1
                    // instead of 40, 0.
                    if (lstPan.Count == 1 && Ptz.m_nAction == PTZ_ACTION.APPLY_PARAM)
                    {
                        Ptz.m_fPan += fPanOff;
                        Ptz.m_fTilt += fTiltOff;
                    }
                }
                m_Device.Request(ref ReqObj);
            });
            // Joined by hand: answers go to OnResponse and captures go straight to the camera.
            // Watch then wraps this capture.
            m_Device.del_Response = Mediator.OnResponse;
            Mediator.del_ImageCapture = nCamUID => m_Device.Capture();
            Watch(Mediator);

            Mediator.SetCreatePanoramaPath(PanoramaLayout);
            Mediator.StartCreatePanoramaLayout(PanoramaLayout, m_Device.FRAME_WIDTH, m_Device.FRAME_HEIGHT);
            Assert.True(SpinWait.SpinUntil(() => m_queEnd.Count >= 1, 60000));
            // The request callback also writes lstPan, so it is read under the same lock. Only the
            // first Pans.Length pans are compared.
            lock (lstPan)
                Assert.Equal(Pans, lstPan.Take(Pans.Length));
            // Creation still ends in success after the repeated move.
            Assert.True(m_queEnd.First());
        }
    }
}
