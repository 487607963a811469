/*
 * Builds a panorama as one BGRA buffer on a grid where pan maps linearly to x and tilt to y, and
 * converts between angles and panorama pixels. The fields of view come either from
 * CalculateFocalLength, which matches two overlapping frames, or from the caller. InitPanorama
 * then sizes the buffer, and AddSourceImage pastes in each frame at its angles. GetPanoImage saves
 * twelve parameters to a text file, from which SetPanoramaInfo later rebuilds the state. The
 * mapping, adding and saving methods return false until InitPanorama has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommonLib;

namespace PanoramaLayoutManaged
{
    public class PanoSize
    {
        public int nWidth;
        public int nHeight;
    }

    public class PanoramaRectInfo
    {
        public int nX;
        public int nY;
        public int nWidth;
        public int nHeight;
    }

    //Lays PTZ camera images into one panorama by their pan/tilt angles (degrees) and maps between the two
    public class PanoramaLayoutInstance
    {
        //CamLocation of the mediator whose tilt grows downward on the panorama
        private readonly int CEILING_DOME = 0;
        /// <summary>
        /// GetPanoImage writes these keys in this order, and SetPanoramaInfo reads the values back
        /// by position only, so the order must match both Values arrays.
        /// </summary>
        private readonly string[] PANORAMA_INFO_KEYS = { "StartPan", "EndPan", "StartTilt", "EndTilt", "HorFov", "VerFov",
            "SourceWidth", "SourceHeight", "Scale", "CamLocation", "Width", "Height" };

        //FOVs at zoom 1 found by CalculateFocalLength, 0 while none is found
        private float m_fCalcHorFov = 0;
        private float m_fCalcVerFov = 0;

        private float m_fStartPan;
        private float m_fEndPan;
        private float m_fStartTilt;
        private float m_fEndTilt;
        private int m_nSrcWidth;
        private int m_nSrcHeight;
        private float m_fScale;
        private int m_nCamLoc;
        private float m_fHorFov;
        private float m_fVerFov;
        private int m_nPanoWidth;
        private int m_nPanoHeight;
        /// <summary>
        /// Stays null until InitPanorama succeeds; an alpha of 255 marks pixels covered by a source
        /// image, and 0 marks those still empty.
        /// </summary>
        private byte[] m_btPano = null;

        public bool CalculateFocalLength(List<PanoImage> lstPanoImg, int numImg, double panDegree)
        {
            // Only the first two frames are compared, and panDegree is the pan between them.
            if (numImg < 2 || lstPanoImg.Count < 2 || panDegree <= 0)
                return false;

            PanoImage First = lstPanoImg[0];
            PanoImage Second = lstPanoImg[1];
            if (First.m_nWidth != Second.m_nWidth || First.m_nHeight != Second.m_nHeight)
                return false;

            //Second was taken panDegree right of First: its column x shows First's column x + nShift
            int nWidth = First.m_nWidth;
            int nBestShift = 0;
            double dBestDiff = double.MaxValue;
            // Shifts stop at nWidth - nWidth / 10, so at least a tenth of the width overlaps; a
            // 640 wide frame tries shifts from 1 to 576.
            for (int nShift = 1; nShift <= nWidth - nWidth / 10; ++nShift)
            {
                long nDiff = 0;
                // Every other row is read, and the alpha byte of each pixel is skipped, so only
                // colour differences count.
                for (int y = 0; y < First.m_nHeight; y += 2)
                {
                    int nFirst = (y * nWidth + nShift) * 4;
                    int nSecond = y * nWidth * 4;
                    for (int i = 0; i < (nWidth - nShift) * 4; ++i)
                    {
                        if (i % 4 != 3)
                            nDiff += Math.Abs(First.m_btFrame[nFirst + i] - Second.m_btFrame[nSecond + i]);
                    }
                }

                // Dividing by the overlap width keeps large shifts, which have fewer columns,
                // comparable; on a tie the smaller shift stays because the test is strict.
                double dDiff = (double)nDiff / (nWidth - nShift);
                if (dDiff < dBestDiff)
                {
                    dBestDiff = dDiff;
                    nBestShift = nShift;
                }
            }

            // One pixels-per-degree value serves both axes. A best shift of 64 at 5 degrees gives
            // 12.8 pixels a degree, so a 640 x 480 frame spans 50 by 37.5 degrees.
            double dPixelPerDegree = nBestShift / panDegree;
            m_fCalcHorFov = (float)(nWidth / dPixelPerDegree);
            m_fCalcVerFov = (float)(First.m_nHeight / dPixelPerDegree);
            return true;
        }

        public bool InitPanorama(float fStartPan, float fEndPan, float fStartTilt, float fEndTilt,
            int nSrcWidth, int nSrcHeight, float fScale, int nCamLoc)
        {
            if (m_fCalcHorFov <= 0)
                return false;

            return InitPanorama(fStartPan, fEndPan, fStartTilt, fEndTilt, nSrcWidth, nSrcHeight, fScale, nCamLoc, m_fCalcHorFov, m_fCalcVerFov);
        }

        public bool InitPanorama(float fStartPan, float fEndPan, float fStartTilt, float fEndTilt,
            int nSrcWidth, int nSrcHeight, float fScale, int nCamLoc, float fHorFov, float fVerFov)
        {
            if (nSrcWidth <= 0 || nSrcHeight <= 0 || fScale <= 0 || fHorFov <= 0 || fVerFov <= 0)
                return false;

            //the layout's range widened by half a field of view on each side
            int nWidth = (int)Math.Round((fEndPan - fStartPan + fHorFov) * fScale * nSrcWidth / fHorFov);
            int nHeight = (int)Math.Round((fEndTilt - fStartTilt + fVerFov) * fScale * nSrcHeight / fVerFov);
            // An end one FOV or more below its start gives a size of 0 or less, and the call fails
            // before any field is written.
            if (nWidth <= 0 || nHeight <= 0)
                return false;

            m_fStartPan = fStartPan;
            m_fEndPan = fEndPan;
            m_fStartTilt = fStartTilt;
            m_fEndTilt = fEndTilt;
            m_nSrcWidth = nSrcWidth;
            m_nSrcHeight = nSrcHeight;
            m_fScale = fScale;
            m_nCamLoc = nCamLoc;
            m_fHorFov = fHorFov;
            m_fVerFov = fVerFov;
            m_nPanoWidth = nWidth;
            m_nPanoHeight = nHeight;
            // Each call allocates a new zeroed buffer, so any earlier panorama content is dropped.
            m_btPano = new byte[nWidth * nHeight * 4];
            return true;
        }

        public void GetPanoSize(PanoSize size)
        {
            size.nWidth = m_nPanoWidth;
            size.nHeight = m_nPanoHeight;
        }

        public bool AddSourceImage(PanoImage SrcImg, float horAngle, float verAngle, PanoImage PanoImg)
        {
            if (m_btPano == null || SrcImg == null || SrcImg.m_nWidth != m_nSrcWidth || SrcImg.m_nHeight != m_nSrcHeight || !IsPanoSize(PanoImg))
                return false;

            //a source pixel is m_fScale panorama pixels wide, both ways
            double dCenterX = PanToX(horAngle);
            double dCenterY = TiltToY(verAngle);
            // Each panorama pixel is mapped back to its nearest source pixel, so no holes appear
            // at any scale; later images overwrite earlier ones where they overlap.
            for (int y = 0; y < m_nPanoHeight; ++y)
            {
                // Uses the pixel centre y + 0.5. In the 896 x 432 layout, a frame at tilt 30 is
                // centred at y 120, so rows 0 to 239 take source rows floor((y + 0.5 - 120) / 0.5
                // + 240), from 1 to 479.
                int nSrcY = (int)Math.Floor((y + 0.5 - dCenterY) / m_fScale + m_nSrcHeight / 2.0);
                if (nSrcY < 0 || nSrcY >= m_nSrcHeight)
                    continue;

                for (int x = 0; x < m_nPanoWidth; ++x)
                {
                    int nSrcX = (int)Math.Floor((x + 0.5 - dCenterX) / m_fScale + m_nSrcWidth / 2.0);
                    if (nSrcX < 0 || nSrcX >= m_nSrcWidth)
                        continue;

                    int nPano = (y * m_nPanoWidth + x) * 4;
                    Buffer.BlockCopy(SrcImg.m_btFrame, (nSrcY * m_nSrcWidth + nSrcX) * 4, m_btPano, nPano, 3);
                    m_btPano[nPano + 3] = 255;
                }
            }

            // The whole panorama is copied out after each image, so a PanoImg buffer shorter than
            // width * height * 4 makes BlockCopy throw.
            Buffer.BlockCopy(m_btPano, 0, PanoImg.m_btFrame, 0, m_btPano.Length);
            return true;
        }

        public bool GetPanoImage(PanoImage PanoImg, string FilePath)
        {
            if (m_btPano == null || !IsPanoSize(PanoImg))
                return false;

            float[] Values = { m_fStartPan, m_fEndPan, m_fStartTilt, m_fEndTilt, m_fHorFov, m_fVerFov,
                m_nSrcWidth, m_nSrcHeight, m_fScale, m_nCamLoc, m_nPanoWidth, m_nPanoHeight };
            try
            {
                // The invariant culture and the R format let each value parse back unchanged;
                // integer fields are stored as floats, which are exact up to 16777216.
                File.WriteAllLines(FilePath, PANORAMA_INFO_KEYS.Zip(Values, (Key, Value) => Key + "=" + Value.ToString("R", CultureInfo.InvariantCulture)));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A failed write returns before any pixels are copied, so PanoImg is left as it
                // was.
                return false;
            }

            Buffer.BlockCopy(m_btPano, 0, PanoImg.m_btFrame, 0, m_btPano.Length);
            return true;
        }

        //Takes a panorama made earlier, with the parameters that GetPanoImage wrote
        public bool SetPanoramaInfo(PanoImage PanoImg, string FilePath)
        {
            float[] Values;
            try
            {
                // Only the text after the first '=' is parsed, so key names are not checked; a
                // line with no '=' is parsed whole and fails with a FormatException.
                Values = File.ReadAllLines(FilePath).Select(Line => float.Parse(Line.Substring(Line.IndexOf('=') + 1), CultureInfo.InvariantCulture)).ToArray();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                return false;
            }

            // The stored size must match PanoImg both as read and as InitPanorama recomputes it
            // from the saved parameters and saved FOVs. If InitPanorama succeeds and the last
            // check then fails, the earlier layout has already been replaced.
            if (Values.Length != PANORAMA_INFO_KEYS.Length || PanoImg == null
                || PanoImg.m_nWidth != (int)Values[10] || PanoImg.m_nHeight != (int)Values[11]
                || !InitPanorama(Values[0], Values[1], Values[2], Values[3], (int)Values[6], (int)Values[7], Values[8], (int)Values[9], Values[4], Values[5])
                || !IsPanoSize(PanoImg))
            {
                return false;
            }

            Buffer.BlockCopy(PanoImg.m_btFrame, 0, m_btPano, 0, m_btPano.Length);
            return true;
        }

        //The rectangle, in PanoImg's pixels, that the camera sees at that pan, tilt and zoom, clipped to the panorama
        public bool GetViewAngleAndCoordinate(float horAngle, float verAngle, float zoomRatio, PanoImage PanoImg, PanoramaRectInfo RectInfo)
        {
            double dCenterX = PanToX(horAngle);
            double dCenterY = TiltToY(verAngle);
            // A zoom below 1, or a centre outside the panorama, fails; a centre lying exactly on
            // the right or bottom edge still passes.
            if (m_btPano == null || zoomRatio < 1 || dCenterX < 0 || dCenterX > m_nPanoWidth || dCenterY < 0 || dCenterY > m_nPanoHeight)
                return false;

            // Zoom divides the frame's footprint. In the 896 x 432 layout a view at pan 0, tilt 30
            // and zoom 1 has its centre at 160, 120 and half sizes of 160 and 120, so the
            // rectangle is 0, 0, 320, 240.
            double dHalfWidth = m_nSrcWidth * m_fScale / zoomRatio / 2;
            double dHalfHeight = m_nSrcHeight * m_fScale / zoomRatio / 2;
            double dRatioX = (double)PanoImg.m_nWidth / m_nPanoWidth;
            double dRatioY = (double)PanoImg.m_nHeight / m_nPanoHeight;
            RectInfo.nX = (int)Math.Round(Math.Max(0, dCenterX - dHalfWidth) * dRatioX);
            RectInfo.nY = (int)Math.Round(Math.Max(0, dCenterY - dHalfHeight) * dRatioY);
            // The width is the rounded right edge minus the rounded left edge, so rectangles that
            // touch in panorama pixels still touch after scaling.
            RectInfo.nWidth = (int)Math.Round(Math.Min(m_nPanoWidth, dCenterX + dHalfWidth) * dRatioX) - RectInfo.nX;
            RectInfo.nHeight = (int)Math.Round(Math.Min(m_nPanoHeight, dCenterY + dHalfHeight) * dRatioY) - RectInfo.nY;
            return true;
        }

        //The angles of the centre of a rectangle in the panorama's pixels, and the zoom at which the camera sees it
        public bool GetCameraAngleAndZoomRatio(int nWidth, int nHeight, int nX, int nY, PTZInfo PtzInfo)
        {
            if (m_btPano == null)
                return false;

            PtzInfo.horAngle = (float)XToPan(nX + nWidth / 2.0);
            PtzInfo.verAngle = (float)YToTilt(nY + nHeight / 2.0);
            // Only the width sets the zoom, rounded to a whole step: in the 896 x 432 layout a 320
            // wide rectangle gives 1, an 80 wide one gives 4, and anything wider than 320 still
            // gives 1.
            PtzInfo.zoomRatio = Math.Max(1, (int)Math.Round(m_nSrcWidth * m_fScale / nWidth));
            return true;
        }

        //The angles of the point x, y on a view that shows PanoImg scaled to nViewWidth
        public bool GetCorrectedAngle(PanoImage PanoImg, int x, int y, int nViewWidth, PTZInfo PtzInfo)
        {
            if (m_btPano == null)
                return false;

            // The vertical axis uses the same width-based ratio. With an 896 wide view of the 896
            // x 432 layout, the point 448, 216 maps to pan 45 and tilt 15, the middle of both
            // ranges.
            double dViewRatio = (double)nViewWidth / PanoImg.m_nWidth;
            PtzInfo.horAngle = (float)XToPan(x / dViewRatio * m_nPanoWidth / PanoImg.m_nWidth);
            PtzInfo.verAngle = (float)YToTilt(y / dViewRatio * m_nPanoHeight / PanoImg.m_nHeight);
            PtzInfo.zoomRatio = 1;
            return true;
        }

        private bool IsPanoSize(PanoImage PanoImg)
        {
            return PanoImg != null && PanoImg.m_nWidth == m_nPanoWidth && PanoImg.m_nHeight == m_nPanoHeight;
        }

        private double PixelPerDegreeX()
        {
            return m_fScale * m_nSrcWidth / m_fHorFov;
        }

        //-1 where tilt grows upward on the panorama, 1 where it grows downward
        private double PixelPerDegreeY()
        {
            return (m_nCamLoc == CEILING_DOME ? 1 : -1) * m_fScale * m_nSrcHeight / m_fVerFov;
        }

        private double PanToX(double dPan)
        {
            // x 0 lies half a FOV left of the start pan; in the 896 x 432 layout, pan 0 lands at
            // 160 and pan 90 at 736, half a frame in from each edge.
            return (dPan - (m_fStartPan - m_fHorFov / 2)) * PixelPerDegreeX();
        }

        private double XToPan(double dX)
        {
            return m_fStartPan - m_fHorFov / 2 + dX / PixelPerDegreeX();
        }

        //tilt of the panorama's top row
        private double TopTilt()
        {
            // For the ceiling dome the start tilt minus half a FOV is the top row; otherwise the
            // end tilt plus half a FOV is, 48.75 in the 896 x 432 layout, which puts tilt 30 at y
            // 120.
            return m_nCamLoc == CEILING_DOME ? m_fStartTilt - m_fVerFov / 2 : m_fEndTilt + m_fVerFov / 2;
        }

        private double TiltToY(double dTilt)
        {
            return (dTilt - TopTilt()) * PixelPerDegreeY();
        }

        private double YToTilt(double dY)
        {
            return TopTilt() + dY / PixelPerDegreeY();
        }
    }
}
