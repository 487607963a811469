/*
 * Holds the shapes of device requests: a RequestObj tags its kind and carries untyped data in a
 * list, and a PtzCtrl holds a PTZ command, its action, and a pan, tilt and zoom for one camera's
 * Uuid.
 */
using System;
using System.Collections.Generic;

namespace CommonLib.Control
{
    public enum REQ_TYPE
    {
        PTZ,
    }

    public enum PTZ_COMMAND
    {
        ABS,
    }

    public enum PTZ_ACTION
    {
        APPLY_PARAM,
        RECEIVE_PARAM,
    }

    public class RequestObj
    {
        public REQ_TYPE m_nReqType;
        public List<object> m_lstData = new List<object>();

        public RequestObj(REQ_TYPE nReqType)
        {
            m_nReqType = nReqType;
        }
    }

    public class PtzCtrl
    {
        public PTZ_COMMAND m_nCommand;
        public PTZ_ACTION m_nAction;
        public Guid Uuid { get; set; }
        public float m_fPan;
        public float m_fTilt;
        public float m_fZoom;
    }
}
