/*
 * Runs one panorama build from the command line and then tries the finished layout's
 * angle-to-pixel mapping. Main builds a Camera and a Layout through Start and wires a PtzCamera to
 * a PanoramaLayoutMediator through Join. It starts creation and blocks until the first end report.
 * It exits with 0 on success, 1 when path setup or creation fails, and 2 when there are too few
 * arguments.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Channels.Entities;
using PanoramaLayout;
using PtzDevice;

namespace PanoramaExample
{
    //Plays the caller of PanoramaLayoutMediator: creates a panorama layout with the PTZ camera stand-in, then maps on it
    public class Program
    {
        public static int Main(string[] args)
        {
            // The eighth argument is optional, so seven is the minimum: the picture path plus six
            // integers.
            if (args.Length < 7)
            {
                Console.WriteLine("usage: PanoramaExample <scene picture> <start pan> <end pan> <start tilt> <end tilt> <pan step> <tilt step> [auto]");
                return 2;
            }

            Camera PanoramaCam = new Camera { Uuid = Guid.NewGuid(), ChannelSubType = CHANNEL_SUB_TYPE.MEGA_PTZ_CAM, m_nInstType = PTZ_INSTALL_TYPE.DESK };
            // Skip(1).Take(6) drops the picture path, so args[1] to args[6] become Angles[0] to
            // Angles[5]; the database folder sits under the working directory.
            Layout PanoramaLayout = Start(Path.Combine(Directory.GetCurrentDirectory(), "PanoramaDB"), PanoramaCam, args.Skip(1).Take(6).Select(int.Parse).ToArray());
            // Info refers to the layout's own Panorama object, so the FOV writes below change
            // PanoramaLayout itself.
            Layout.Panorama Info = PanoramaLayout.m_PanoramaInfo;
            PtzCamera Device = new PtzCamera(new Bitmap(args[0]), PanoramaCam.m_nInstType);
            bool bUseAutoCreateMode = args.Length > 7 && args[7] == "auto";
            if (bUseAutoCreateMode)
            {
                // Only in auto mode are the layout's FOVs filled, from the device's constants and
                // before the path is set; otherwise they stay at 0.
                Info.m_fHorFov = Device.HOR_FOV;
                Info.m_fVerFov = Device.VER_FOV;
            }

            PanoramaLayoutMediator Mediator = Join(Device);
            // Stays -1 until the first end report, then holds 1 for success or 0 for failure; the
            // compare-exchange keeps only that first value and sets the event once.
            int nEnd = -1;
            ManualResetEvent EndEvent = new ManualResetEvent(false);
            Mediator.del_SendProgressInfo = Progress => Console.WriteLine("progress: {0} {1}% image {2}/{3} {4}",
                Progress.progressStat, Progress.nPerProgress, Progress.nCurrentImageIndex, Progress.nTotalImageCount, Progress.ErrorCode);
            Mediator.del_RevProgressPanoImage = bSuccess => Console.WriteLine("panorama image updated");
            //the first end report: the mediator reports again when the camera answers the move home
            Mediator.del_EndCreatePanoLayout = bSuccess =>
            {
                if (Interlocked.CompareExchange(ref nEnd, bSuccess ? 1 : 0, -1) == -1)
                    EndEvent.Set();
            };

            PanoramaLayoutMediator.PanoramaInfoErrorCode nErrorCode = Mediator.SetCreatePanoramaPath(PanoramaLayout, bUseAutoCreateMode);
            Console.WriteLine("SetCreatePanoramaPath: {0}", nErrorCode);
            if (nErrorCode != PanoramaLayoutMediator.PanoramaInfoErrorCode.NO_ERROR)
                return 1;

            Mediator.StartCreatePanoramaLayout(PanoramaLayout, Device.FRAME_WIDTH, Device.FRAME_HEIGHT);
            // nEnd is already stored when this returns, because the callback writes it before
            // calling Set.
            EndEvent.WaitOne();
            Console.WriteLine("end of creation: {0}", nEnd == 1);
            if (nEnd != 1)
                return 1;
            Console.WriteLine("PanoramaMap.jpg and panoramalayout.txt: {0}", Mediator.GetFilePath());

            // Loads the created panorama by the layout's Uuid ahead of the size and mapping calls
            // below.
            Console.WriteLine("SetPanoramaInfo: {0}", Mediator.SetPanoramaInfo(PanoramaLayout.Uuid));
            PanoramaLayoutManaged.PanoSize Size = Mediator.GetPanoSize();
            Console.WriteLine("panorama: {0} x {1}", Size.nWidth, Size.nHeight);
            PanoImage PanoImg = new PanoImage { m_nWidth = Size.nWidth, m_nHeight = Size.nHeight };
            // Two positions on the start tilt row, at start pan and at end pan, are each mapped to
            // a rectangle at zoom 1 and back, so the printed angles can be compared with the
            // inputs.
            foreach (Point PtzPos in new[] { new Point(Info.m_nStartPanAngle, Info.m_nStartTiltAngle), new Point(Info.m_nEndPanAngle, Info.m_nStartTiltAngle) })
            {
                Rectangle Rect = new Rectangle();
                bool bRect = Mediator.GetRectByPTZInfo(PanoImg, PtzPos.X, PtzPos.Y, 1, ref Rect);
                PTZInfo PtzInfo = Mediator.GetPTZInfoByRect(Rect);
                Console.WriteLine("pan {0} tilt {1}: {2} {3}, back: pan {4} tilt {5} zoom {6}", PtzPos.X, PtzPos.Y, bRect, Rect, PtzInfo.horAngle, PtzInfo.verAngle, PtzInfo.zoomRatio);
            }

            // The view width equals the panorama width, so the point is the panorama's centre at a
            // view scale of one.
            PTZInfo Center = Mediator.GetCorrectedAngle(PanoImg, Size.nWidth / 2, Size.nHeight / 2, Size.nWidth);
            Console.WriteLine("centre: pan {0} tilt {1}", Center.horAngle, Center.verAngle);
            return 0;
        }

        //Sets the database folder and model type, registers the camera in DataCenter and lays out a panorama for it
        //from its start pan, end pan, start tilt, end tilt, pan step and tilt step
        public static Layout Start(string strDBPath, Camera PanoramaCam, int[] Angles)
        {
            // These set process-wide state in CommUtil and in the DataCenter singleton; a camera
            // with the same Uuid replaces an earlier one.
            CommUtil.SetDBPath(strDBPath);
            CommUtil.SetModelType(MODEL_TYPE.Console);
            DataCenter.GetInstance().AddChannel(PanoramaCam);

            // The layout gets its own new Guid, separate from the camera's, and links back to the
            // camera only through m_nPanoramaCamGUID.
            Layout PanoramaLayout = new Layout { Uuid = Guid.NewGuid() };
            Layout.Panorama Info = PanoramaLayout.m_PanoramaInfo;
            Info.m_nPanoramaCamGUID = PanoramaCam.Uuid;
            // Angles needs at least six entries; a shorter array throws IndexOutOfRangeException
            // here or below.
            Info.m_nStartPanAngle = Angles[0];
            Info.m_nEndPanAngle = Angles[1];
            Info.m_nStartTiltAngle = Angles[2];
            Info.m_nEndTiltAngle = Angles[3];
            Info.m_nPanMoveValue = Angles[4];
            Info.m_nTiltMoveValue = Angles[5];
            return PanoramaLayout;
        }

        //Passes the mediator's requests to the camera, the camera's answers back to OnResponse, and its picture to del_ImageCapture
        public static PanoramaLayoutMediator Join(PtzCamera Device)
        {
            PanoramaLayoutMediator Mediator = new PanoramaLayoutMediator(Device.Request);
            Device.del_Response = Mediator.OnResponse;
            // The lambda ignores the camera id it is given and always captures from this one
            // device.
            Mediator.del_ImageCapture = nPanoImageCamUID => Device.Capture();
            return Mediator;
        }
    }
}
