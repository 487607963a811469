/*
 * Holds shared settings and data shapes. CommUtil keeps the model type and the database folder in
 * static fields, starting as Console and an empty path. PanoImage, PTZInfo and PanoProgressInfo
 * carry frames, camera positions and creation progress between the parts.
 */
using CommonLib.Control;

namespace CommonLib
{
    public enum MODEL_TYPE
    {
        Console,
        ConfigurationManager,
        VMD,
    }

    //Which program runs and its database folder, as the program sets them at its start
    public static class CommUtil
    {
        private static MODEL_TYPE m_nModelType = MODEL_TYPE.Console;
        /// <summary>
        /// Stays empty until SetDBPath runs; the example's Start sets it before it registers any
        /// channel.
        /// </summary>
        private static string m_strDBPath = string.Empty;

        public static void SetModelType(MODEL_TYPE nModelType)
        {
            m_nModelType = nModelType;
        }

        public static MODEL_TYPE GetModelType()
        {
            return m_nModelType;
        }

        public static void SetDBPath(string strDBPath)
        {
            m_strDBPath = strDBPath;
        }

        public static string GetDBPath()
        {
            return m_strDBPath;
        }
    }

    //BGRA, 4 bytes a pixel, rows from the top
    public class PanoImage
    {
        public int m_nWidth;
        public int m_nHeight;
        public int m_nBufferSize;
        /// <summary>
        /// PanoramaLayoutInstance copies whole panoramas into this buffer, so it must hold at least
        /// width * height * 4 bytes.
        /// </summary>
        public byte[] m_btFrame;
    }

    public class PTZInfo
    {
        public float horAngle;
        public float verAngle;
        public int zoomRatio;
    }

    public class PanoProgressInfo
    {
        public enum ProgressStatus
        {
            PREPROCESSING,
            ADD_IMAGE,
            POSTPOCESSING,
            END_JOB,
        }

        public enum ERROR_CODE
        {
            ERROR_NONE,
            INIT_PANORAMA_FAILURE,
            CALCULATE_FOCALLENGTH_FAILURE,
            ADD_IMAGE_FAILURE,
            GET_PANO_FAILURE,
        }

        public ProgressStatus progressStat;
        public ERROR_CODE ErrorCode;
        public int nCurrentImageIndex;
        public int nTotalImageCount;
        public int nPerProgress;
    }
}

namespace CommonLib.IManager
{
    //Sends a request to a device by way of the program
    public delegate void DeleRequest(ref RequestObj ReqObj);
}
