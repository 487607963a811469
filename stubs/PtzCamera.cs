// Stand-in for the PTZ camera device, which can't be had here. It looks at a scene picture that spans
// pan 0 to 360 degrees across and tilt +90 to -90 degrees from top to bottom, moves at once where it is told,
// answers each request on another thread through the callback that the program gives it, and captures
// what it sees as a BGRA PanoImage.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using CommonLib;
using CommonLib.Channels.Entities;
using CommonLib.Control;

namespace PtzDevice
{
    public class PtzCamera
    {
        public readonly float HOR_FOV = 64;
        public readonly float VER_FOV = 48;
        public readonly int FRAME_WIDTH = 320;
        public readonly int FRAME_HEIGHT = 240;

        public delegate void DeleResponse(RequestObj ResObj);
        public DeleResponse del_Response;

        private readonly byte[] m_btScene;
        private readonly int m_nSceneWidth;
        private readonly int m_nSceneHeight;
        //desk: tilt up is positive; ceiling: tilt down is positive
        private readonly PTZ_INSTALL_TYPE m_nInstType;
        private float m_fPan = 0;
        private float m_fTilt = 0;
        private float m_fZoom = 1;

        public PtzCamera(Bitmap Scene, PTZ_INSTALL_TYPE nInstType)
        {
            m_nSceneWidth = Scene.Width;
            m_nSceneHeight = Scene.Height;
            m_nInstType = nInstType;
            m_btScene = new byte[m_nSceneWidth * m_nSceneHeight * 4];
            BitmapData SceneData = Scene.LockBits(new Rectangle(0, 0, m_nSceneWidth, m_nSceneHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(SceneData.Scan0, m_btScene, 0, m_btScene.Length);
            Scene.UnlockBits(SceneData);
        }

        public void Request(ref RequestObj ReqObj)
        {
            RequestObj ResObj = new RequestObj(ReqObj.m_nReqType);
            foreach (PtzCtrl Ptz in ReqObj.m_lstData)
            {
                if (Ptz.m_nCommand == PTZ_COMMAND.ABS && Ptz.m_nAction == PTZ_ACTION.APPLY_PARAM)
                {
                    m_fPan = Ptz.m_fPan;
                    m_fTilt = Ptz.m_fTilt;
                    m_fZoom = Ptz.m_fZoom;
                }

                ResObj.m_lstData.Add(new PtzCtrl { m_nCommand = Ptz.m_nCommand, m_nAction = Ptz.m_nAction, Uuid = Ptz.Uuid, m_fPan = m_fPan, m_fTilt = m_fTilt, m_fZoom = m_fZoom });
            }

            new Thread(() => del_Response(ResObj)).Start();
        }

        public PanoImage Capture()
        {
            PanoImage Frame = new PanoImage();
            Frame.m_nWidth = FRAME_WIDTH;
            Frame.m_nHeight = FRAME_HEIGHT;
            Frame.m_nBufferSize = FRAME_WIDTH * FRAME_HEIGHT * 4;
            Frame.m_btFrame = new byte[Frame.m_nBufferSize];

            double dPixelPerDegree = FRAME_WIDTH * m_fZoom / HOR_FOV;
            double dUpTilt = (m_nInstType == PTZ_INSTALL_TYPE.CEILING) ? -m_fTilt : m_fTilt;
            for (int y = 0; y < FRAME_HEIGHT; ++y)
            {
                double dUp = dUpTilt - (y + 0.5 - FRAME_HEIGHT / 2.0) / dPixelPerDegree;
                int nSceneY = Math.Min(m_nSceneHeight - 1, Math.Max(0, (int)Math.Floor((90 - dUp) / 180 * m_nSceneHeight)));
                for (int x = 0; x < FRAME_WIDTH; ++x)
                {
                    double dPan = m_fPan + (x + 0.5 - FRAME_WIDTH / 2.0) / dPixelPerDegree;
                    int nSceneX = ((int)Math.Floor(dPan / 360 * m_nSceneWidth) % m_nSceneWidth + m_nSceneWidth) % m_nSceneWidth;
                    Buffer.BlockCopy(m_btScene, (nSceneY * m_nSceneWidth + nSceneX) * 4, Frame.m_btFrame, (y * FRAME_WIDTH + x) * 4, 4);
                }
            }

            return Frame;
        }
    }
}
