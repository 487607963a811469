/*
 * Keeps the program's channels in one process-wide registry keyed by Uuid, beside the camera and
 * layout entities that the panorama code fills. AddChannel and GetChannel lock the same
 * dictionary, so calls from different threads do not interleave.
 */
using System;
using System.Collections.Generic;
using CommonLib.IChannel;

namespace CommonLib.IChannel
{
    public abstract class Channel
    {
        public Guid Uuid { get; set; }
    }
}

namespace CommonLib.Channels
{
    //The program registers its channels here at its start
    public class DataCenter
    {
        /// <summary>
        /// Created once when the class is initialised; GetInstance always returns this same object.
        /// </summary>
        private static readonly DataCenter m_Instance = new DataCenter();
        private readonly Dictionary<Guid, Channel> m_dicChannel = new Dictionary<Guid, Channel>();

        public static DataCenter GetInstance()
        {
            return m_Instance;
        }

        public void AddChannel(Channel channel)
        {
            lock (m_dicChannel)
            {
                // The indexer replaces an earlier channel with the same Uuid instead of throwing,
                // as Add would.
                m_dicChannel[channel.Uuid] = channel;
            }
        }

        public Channel GetChannel(Guid nChannelUID)
        {
            lock (m_dicChannel)
            {
                Channel channel;
                // For an unknown Uuid TryGetValue leaves channel null, so the caller gets null
                // rather than an exception.
                m_dicChannel.TryGetValue(nChannelUID, out channel);
                return channel;
            }
        }
    }
}

namespace CommonLib.Channels.Entities
{
    public enum CHANNEL_SUB_TYPE
    {
        NONE,
        MEGA_PTZ_CAM,
        MEGA_DOME_PTZ_CAM,
    }

    public enum PTZ_INSTALL_TYPE
    {
        NONE,
        CEILING,
        DESK,
    }

    public class Camera : Channel
    {
        public CHANNEL_SUB_TYPE ChannelSubType { get; set; }
        public PTZ_INSTALL_TYPE m_nInstType;
    }

    public class Layout
    {
        public class Panorama
        {
            public int m_nStartPanAngle;
            public int m_nEndPanAngle;
            public int m_nStartTiltAngle;
            public int m_nEndTiltAngle;
            public int m_nPanMoveValue;
            public int m_nTiltMoveValue;
            public Guid m_nPanoramaCamGUID;
            public float m_fHorFov;
            public float m_fVerFov;
        }

        public Guid Uuid { get; set; }
        /// <summary>
        /// Created with each Layout, so a caller can fill it straight away, as Start does.
        /// </summary>
        public Panorama m_PanoramaInfo = new Panorama();
    }
}
