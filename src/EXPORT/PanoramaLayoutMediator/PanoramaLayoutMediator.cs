/*
 * Plans and runs a camera sweep that builds one panorama image. The path runs from a PTZ camera
 * move, to the camera's position report, to a frame capture, and then into a native stitching
 * library. SetCreatePanoramaPath must run first: it checks the settings and fills the grid of
 * pan/tilt stops. StartCreatePanoramaLayout then sends the camera to the first stop. Each camera
 * reply comes into OnResponse, which confirms the position and captures a frame. The first two
 * frames go to CalculateThread to calibrate the stitcher. Later frames go to AddSourceImageThread.
 * Both workers step the shared path index, request the next move, and at the end write the final
 * map and its data file to the layout folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib;
using System.Drawing;
using System.Drawing.Imaging;
using CommonLib.Channels;
using CommonLib.Channels.Entities;
using CommonLib.Control;
using CommonLib.IChannel;
using System.Threading;
using Squid;
using PanoramaLayoutManaged;
using System.IO;

namespace PanoramaLayout
{
    /// <summary>
    /// Drives the whole sweep from camera replies. It does not loop by itself: each step ends by
    /// requesting a move, and the next step runs when OnResponse receives the matching position
    /// report.
    /// </summary>
    public class PanoramaLayoutMediator
    {
        /// <summary>
        /// Wrapper around the native stitching library. It holds the stitching state across
        /// InitPanorama, AddSourceImage and GetPanoImage, so one instance serves a whole sweep.
        /// </summary>
        private PanoramaLayoutInstance m_PanoramaLayout;
        /// <summary>
        /// Outgoing request channel used for every PTZ command. When it is null, moves and queries
        /// are built but not sent.
        /// </summary>
        private CommonLib.IManager.DeleRequest Request;
        /// <summary>
        /// Layout being built. It supplies the camera Uuid, the sweep settings and the folder name,
        /// and it is null-checked before moves and saves.
        /// </summary>
        Layout m_CurrentLayout;

        #region Callback & Thread
        public delegate CommonLib.PanoImage DeleImageCapture(Guid nPanoImageCamUID);
        /// <summary>
        /// Supplies one frame from the panorama camera. It is called in OnResponse only after the
        /// reported position matches the requested one.
        /// </summary>
        public DeleImageCapture del_ImageCapture;
        public delegate void DeleEndCreatePanoramaLayout(bool bSuccess);
        /// <summary>
        /// Receives true only after the final map has been produced and saved. It receives false
        /// when the sweep is stopped or a reply arrives while no sweep is running.
        /// </summary>
        public DeleEndCreatePanoramaLayout del_EndCreatePanoLayout;
        /// <summary>
        /// Gate for OnResponse: a reply that arrives while this is false ends with a false
        /// completion callback instead of advancing the sweep.
        /// </summary>
        bool bRunningCreatePanoramLayout = false;
        public delegate void Del_RecvProgressPanoImg(bool bSuccess);
        /// <summary>
        /// Signalled with true each time a frame is stitched into the running image and that image
        /// is written to PanoramaMap.jpg.
        /// </summary>
        public Del_RecvProgressPanoImg del_RevProgressPanoImage;
        public delegate void Del_ProgressInfo(PanoProgressInfo Progress);
        /// <summary>
        /// Receives the shared ProgressInfo object on every progress or error change. The same
        /// instance is reused and changed in place.
        /// </summary>
        public Del_ProgressInfo del_SendProgressInfo;
        #endregion
        //전체 파노라마 이미지 변수  
        PanoImage midImg = null;
        /// <summary>
        /// Mount type found during validation. It is passed as an int to the native InitPanorama,
        /// so its numeric values must match what the library expects.
        /// </summary>
        CamLocation m_CamLoc = CamLocation.NONE;
        /// <summary>
        /// Frame size passed to InitPanorama as the source image width and height. It is set by
        /// StartCreatePanoramaLayout.
        /// </summary>
        int m_nWidth;
        int m_nHeight;
        //Panorama 이탈지점 후 다시 설정된 초기 위치로 재연결 시 사용 
        bool m_bUseAutoCreateMode = false;

        /// <summary>
        /// Most recent captured frame. It is written by OnResponse and read by
        /// AddSourceImageThread, which is started right after the capture.
        /// </summary>
        PanoImage CreatedPanoImg = null;
        /// <summary>
        /// Worker that calibrates with the first two frames. It is kept so that a later start or a
        /// stop can wait for it or abort it.
        /// </summary>
        Thread CalcFocalLengthThread = null;
        Thread AddImgThread = null;
        /// <summary>
        /// Last position the sweep stopped at. It is set by each worker just before it asks for the
        /// next path point.
        /// </summary>
        public PTZInfo CurrentPTZInfo { get; set; }
        /// <summary>
        /// Target of the last absolute move. CheckCorrectPosition compares each position report
        /// against it, and a mismatch re-sends this same target.
        /// </summary>
        public PTZInfo RequiredPTZInfo { get; set; }

        /// <summary>
        /// Single progress record shared by all stages. SetCreatePanoramaPath seeds its total image
        /// count, which CalcPercent divides by.
        /// </summary>
        PanoProgressInfo ProgressInfo = new PanoProgressInfo();
        /// <summary>
        /// Panorama output size reported by the library after InitPanorama. It sizes both the
        /// running image and the final image buffer.
        /// </summary>
        PanoSize imgSize = new PanoSize();
        /// <summary>
        /// Frames buffered before calibration. Only the first two captures go here, and they are
        /// cleared once CalculateThread has stitched them.
        /// </summary>
        private List<PanoImage> m_lstPanoImage = new List<PanoImage>();
        private List<PTZInfo> m_lstPtzInfo = new List<PTZInfo>();
        /// <summary>
        /// Progress percent reached when calibration starts. It is added on top of the per-image
        /// share so that stitching progress runs from 10 upward.
        /// </summary>
        private readonly int CALCULATE_PROGRESS_NUM = 10;
        /// <summary>
        /// Share of the progress bar spread across the stitched images. For example, 6 of 12 images
        /// gives 6/12*60 = 30, shown as 40 after the offset of 10.
        /// </summary>
        private readonly int ADD_IMAGE_NUM = 60;
        /// <summary>
        /// Progress percent shown while the finished panorama is requested from the library.
        /// </summary>
        private readonly int GET_PANORAMA_NUM = 80;                
        /// <summary>
        /// One-based cursor into m_lstPtzMove. It counts the frames captured so far, so it is 1 for
        /// the first frame (stop 0) and 3 for the third frame (stop 2). It goes back to 1 on reset
        /// or when the path ends.
        /// </summary>
        private int m_nPanoramaPathIndex = 1;
        /// <summary>
        /// Ordered pan/tilt stops of the sweep, built row by row. Index 0 is the start position,
        /// which StartCreatePanoramaLayout moves to.
        /// </summary>
        private List<System.Drawing.Point> m_lstPtzMove = new List<System.Drawing.Point>();

        /// <summary>
        /// Stores the request channel and creates the library wrapper. No sweep state is set up
        /// until SetCreatePanoramaPath runs.
        /// </summary>
        public PanoramaLayoutMediator(CommonLib.IManager.DeleRequest deleRequest)
        {
            Request = deleRequest;
            m_PanoramaLayout = new PanoramaLayoutInstance();
        }

        /// <summary>
        /// Records the source frame size and starts the sweep by moving to the start angles. It
        /// assumes SetCreatePanoramaPath has already built the path and set the current layout.
        /// </summary>
        public void StartCreatePanoramaLayout(Layout PanoramaLayout, int nWidth, int nHeight)
        {
            //Panorama 결과이미지 크기 저장              
            m_nWidth = nWidth;
            m_nHeight = nHeight;

            // Must be set before the move, because the camera's replies to that move are dropped
            // by OnResponse unless this flag is true.
            bRunningCreatePanoramLayout = true;
            // ReqMoveAbsPTZ blocks for about 3 seconds, so this call returns only after that
            // pause.
            ReqMoveAbsPTZ(PanoramaLayout.m_PanoramaInfo.m_nStartPanAngle, PanoramaLayout.m_PanoramaInfo.m_nStartTiltAngle);
        }

        /// <summary>
        /// Ends the calibration worker. It waits up to 5 seconds for a normal finish, aborts the
        /// thread only if it is still alive, and always clears the reference.
        /// </summary>
        private void StopCalcFocalLengthThread()
        {
            if (CalcFocalLengthThread != null)
            {
                // Join returns false on timeout, and only then is the thread forced to stop.
                if (!CalcFocalLengthThread.Join(5000))
                {
                    if (CalcFocalLengthThread.IsAlive)
                    {
                        CalcFocalLengthThread.Abort();
                        CalcFocalLengthThread.Join();
                    }
                }
                CalcFocalLengthThread = null;
            }
        }
        /// <summary>
        /// Same wait-then-abort shutdown as StopCalcFocalLengthThread, applied to the image-adding
        /// worker.
        /// </summary>
        private void StopAddImgThread()
        {
            if (AddImgThread != null)
            {
                if (!AddImgThread.Join(5000))
                {
                    if (AddImgThread.IsAlive)
                    {
                        AddImgThread.Abort();
                        AddImgThread.Join();
                    }
                }
                AddImgThread = null;
            }
        }
        /// <summary>
        /// Cancels a sweep: it stops both workers first, so neither can send progress after the
        /// false completion callback, then clears the running flag.
        /// </summary>
        public void StopCreatePanoramaLayout()
        {
            StopCalcFocalLengthThread();
            StopAddImgThread();

            if (del_EndCreatePanoLayout != null)
            {
                del_EndCreatePanoLayout(false);
            }

            bRunningCreatePanoramLayout = false;
            // The buffered frames and the path list are kept. SetCreatePanoramaPath clears them
            // before the next run.
            m_nPanoramaPathIndex = 1;
        }

        public void SetCurrentPtzInfo(PTZInfo ptzInfo)
        {
            CurrentPTZInfo = ptzInfo;
        }

        public PTZInfo GetCurrentPtzInfo()
        {
            return CurrentPTZInfo;
        }

        //PTZ 카메라의 현재 위치정보로 Panorama가 들어가는 다음 이미지 생성 위치 구하기        
        public PTZInfo GetNextPanoramaCreatePath()
        {
            // Returns the stop at the current cursor and advances it. Past the last stop it
            // returns a zero-angle PTZInfo but still advances, which makes
            // IsEndOfPanoramaCreatePath see Count + 1.
            PTZInfo ptzValue = new PTZInfo();

            if (m_nPanoramaPathIndex < m_lstPtzMove.Count)
            {
                ptzValue.horAngle = m_lstPtzMove[m_nPanoramaPathIndex].X;
                ptzValue.verAngle = m_lstPtzMove[m_nPanoramaPathIndex++].Y;
            }
            else
            {
                // For example, with 12 stops and the cursor at 12, the cursor becomes 13 here. The
                // following IsEndOfPanoramaCreatePath call then reports the end.
                ++m_nPanoramaPathIndex;
            }

            return ptzValue;
        }

        /// <summary>
        /// Reads the tilt from the list counted back from the cursor: with 12 stops and the cursor
        /// at 3, it returns the tilt of element 9.
        /// </summary>
        public int GetTilt()
        {
            return m_lstPtzMove[(m_lstPtzMove.Count) - (m_nPanoramaPathIndex)].Y;
        }

        /// <summary>
        /// Has a side effect: on reaching the end it resets the cursor to 1. It must therefore be
        /// checked once, right after GetNextPanoramaCreatePath.
        /// </summary>
        public bool IsEndOfPanoramaCreatePath()
        {
            if (m_lstPtzMove.Count + 1 == m_nPanoramaPathIndex)
            {
                m_nPanoramaPathIndex = 1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the camera to the first path stop after a sweep, or to pan 0 and tilt 0 when no
        /// path has been built.
        /// </summary>
        public void MoveHomePanoramaCreatePath()
        {
            if (m_lstPtzMove.Count != 0)
            {
                System.Drawing.Point Point = m_lstPtzMove[0];

                if (m_CurrentLayout == null)
                    return;

                ReqMoveAbsPTZ(Point.X, Point.Y);
            }
            else
            {
                ReqMoveAbsPTZ(0, 0);
            }
        }

        /// <summary>
        /// Sends an absolute pan/tilt move at zoom 1 and records it as RequiredPTZInfo. The
        /// camera's reply to this move leads OnResponse to ask for the actual position. Nothing is
        /// sent or recorded when no layout is set.
        /// </summary>
        public void ReqMoveAbsPTZ(float nPan, float nTilt)
        {
            if (m_CurrentLayout == null)
                return;

            RequestObj ReqObj = new RequestObj(REQ_TYPE.PTZ);
            PtzCtrl ptzCtrl = new PtzCtrl();

            ptzCtrl.m_nCommand = PTZ_COMMAND.ABS;
            ptzCtrl.m_nAction = PTZ_ACTION.APPLY_PARAM;
            ptzCtrl.Uuid = m_CurrentLayout.m_PanoramaInfo.m_nPanoramaCamGUID;
            ptzCtrl.m_fPan = nPan;
            ptzCtrl.m_fTilt = nTilt;
            // Zoom is fixed at 1 here. CheckCorrectPosition only accepts a position report when
            // the recorded required zoom is 1.
            ptzCtrl.m_fZoom = 1;

            //카메라 내부에서 PTZ이동 동안에는 Zoom, Focus 동작하지 않음
            PTZInfo ptzValue = new PTZInfo();
            ptzValue.horAngle = ptzCtrl.m_fPan;
            ptzValue.verAngle = ptzCtrl.m_fTilt;
            ptzValue.zoomRatio = (int)ptzCtrl.m_fZoom;
            // Must be stored before the request goes out, because a reply can reach OnResponse and
            // be compared against it.
            RequiredPTZInfo = ptzValue;

            ReqObj.m_lstData.Add(ptzCtrl);
            if (Request != null)
            {
                Request(ref ReqObj);
            }
            // Blocks the calling thread for 3 seconds after each move. This thread may be a worker
            // or the one delivering OnResponse.
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Asks the camera for its current absolute position. The reply comes back through
        /// OnResponse as a RECEIVE_PARAM action.
        /// </summary>
        public void ReqGetAbsPTZ()
        {
            RequestObj ReqObj = new RequestObj(REQ_TYPE.PTZ);
            PtzCtrl ptzCtrl = new PtzCtrl();

            ptzCtrl.m_nCommand = PTZ_COMMAND.ABS;
            ptzCtrl.m_nAction = PTZ_ACTION.RECEIVE_PARAM;
            ptzCtrl.Uuid = m_CurrentLayout.m_PanoramaInfo.m_nPanoramaCamGUID;

            ReqObj.m_lstData.Add(ptzCtrl);
            if (Request != null)
            {
                Request(ref ReqObj);
            }
        }

        //Pan, Tilt에 대해서만 소수점 버림하여 오차범위 적용
        private bool CheckCorrectPosition(PtzCtrl Ptz)
        {
            // Accepts a report whose rounded pan and tilt are each within 1 degree of the target.
            // For example, with a target pan of 50, 49.4 rounds to 49 and passes, and 48.4 rounds
            // to 48 and fails. Math.Round rounds halves to even, so 48.5 becomes 48.
            if ((Math.Round(Ptz.m_fPan) == RequiredPTZInfo.horAngle)
                && (Math.Round(Ptz.m_fTilt) == RequiredPTZInfo.verAngle)
                && (RequiredPTZInfo.zoomRatio == 1.0))
            {
                return true;
            }
            else
            {
                bool bCorrectPan = (Math.Round(Ptz.m_fPan) == RequiredPTZInfo.horAngle);
                bool bCorrectTilt = (Math.Round(Ptz.m_fTilt) == RequiredPTZInfo.verAngle);

                // Checks the two neighbours of the rounded value, so together with the exact match
                // above the tolerance is ±1 degree.
                if (((Math.Round(Ptz.m_fPan) + 1) == RequiredPTZInfo.horAngle)
                    || ((Math.Round(Ptz.m_fPan) - 1) == RequiredPTZInfo.horAngle))
                {
                    bCorrectPan = true;
                }
                if (((Math.Round(Ptz.m_fTilt) + 1) == RequiredPTZInfo.verAngle)
                    || ((Math.Round(Ptz.m_fTilt) - 1) == RequiredPTZInfo.verAngle))
                {
                    bCorrectTilt = true;
                }

                // Zoom is checked on the stored target, not on the report, so the reported zoom
                // never affects the result.
                if ((bCorrectPan == true) && (bCorrectTilt == true) && (RequiredPTZInfo.zoomRatio == 1.0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Worker run after the second frame. It calibrates (unless in auto mode), initialises the
        /// stitcher, stitches the two buffered frames into the running image, then moves on to the
        /// third stop or finishes. PtzObject is the position report of the second capture.
        /// </summary>
        public void CalculateThread(object PtzObject)
        {
            bool bCalculate = true;

            // Auto mode skips calibration and instead gives the library the layout's stored
            // horizontal and vertical field of view.
            if (m_bUseAutoCreateMode == false)
            {
                bCalculate = CalculateFocalLength(m_lstPanoImage, m_lstPanoImage.Count, m_CurrentLayout.m_PanoramaInfo.m_nPanMoveValue);
            }

            if (bCalculate == true)
            {
                bool bInit = false;
                if (m_bUseAutoCreateMode == false)
                {
                    bInit = InitPanorama(m_CurrentLayout.m_PanoramaInfo, m_nWidth, m_nHeight);
                }
                else
                {
                    // Auto mode uses the InitPanorama overload that takes field-of-view values.
                    bInit = InitPanorama(m_CurrentLayout.m_PanoramaInfo, m_nWidth, m_nHeight, m_CurrentLayout.m_PanoramaInfo.m_fHorFov, m_CurrentLayout.m_PanoramaInfo.m_fVerFov);
                }

                // On init failure the sweep stops in place: no further move is requested and no
                // completion callback is made, only the error progress.
                if (bInit != true)
                {
                    bRunningCreatePanoramLayout = false;
                    m_nPanoramaPathIndex = 1;

                    if (del_SendProgressInfo != null)
                    {
                        ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.PREPROCESSING;
                        ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.INIT_PANORAMA_FAILURE;
                        del_SendProgressInfo(ProgressInfo);
                    }
                    return;
                }


                // The library knows the output size only after InitPanorama, so the buffer is
                // sized here. For example, 2000×500 pixels × 4 bytes = 4,000,000 bytes.
                imgSize = GetPanoSize();
                if (midImg == null)
                {
                    midImg = new PanoImage();
                    midImg.m_nWidth = imgSize.nWidth;
                    midImg.m_nHeight = imgSize.nHeight;
                    midImg.m_nBufferSize = (imgSize.nWidth * imgSize.nHeight) * 4;
                    midImg.m_btFrame = new byte[midImg.m_nBufferSize];
                }

                int i = 0;
                // The frames are paired by position with m_lstPtzInfo, which OnResponse fills in
                // the same order, so both lists have the same count.
                foreach (var panoImg in m_lstPanoImage)
                {
                    PTZInfo ptzInfo = m_lstPtzInfo[i++];

                    if (del_SendProgressInfo != null)
                    {
                        ProgressInfo.nCurrentImageIndex = i;
                        ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ERROR_NONE;
                        // Progress uses the loop counter, so the two calibration frames report 1
                        // and 2 of the total.
                        ProgressInfo.nPerProgress = CalcPercent(i) + CALCULATE_PROGRESS_NUM;
                        del_SendProgressInfo(ProgressInfo);
                    }
                    // Stitches into midImg. After each success the whole running image is
                    // re-encoded to PanoramaMap.jpg so viewers can follow along.
                    bool bAdded = AddSourceImage(panoImg, ptzInfo.horAngle, ptzInfo.verAngle, ref midImg);
                    ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.ADD_IMAGE;
                    if (true == bAdded)
                    {
                        SavePanoramaImage(midImg);
                        if (del_RevProgressPanoImage != null)
                        {
                            del_RevProgressPanoImage(true);
                        }
                    }
                    else
                    {
                        if (del_SendProgressInfo != null)
                        {
                            ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ADD_IMAGE_FAILURE;
                            del_SendProgressInfo(ProgressInfo);
                        }
                    }
                }
            }
            else
            {
                bRunningCreatePanoramLayout = false;
                m_nPanoramaPathIndex = 1;

                if (del_SendProgressInfo != null)
                {
                    ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.PREPROCESSING;
                    ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.CALCULATE_FOCALLENGTH_FAILURE;
                    del_SendProgressInfo(ProgressInfo);
                }
                return;
            }

            // The buffers are only needed for calibration. Frame 3 onward goes straight through
            // CreatedPanoImg.
            m_lstPanoImage.Clear();
            m_lstPtzInfo.Clear();

            // Records the second capture as the current position before stepping the path.
            PtzCtrl Ptz = (PtzCtrl)PtzObject;

            PTZInfo ptzValue = new CommonLib.PTZInfo();
            ptzValue.horAngle = Ptz.m_fPan;
            ptzValue.verAngle = Ptz.m_fTilt;
            ptzValue.zoomRatio = 1;
            SetCurrentPtzInfo(ptzValue);
            // The cursor is 2 here, so this returns stop 2 and moves the cursor to 3. Later
            // captures then take the AddImgThread branch in OnResponse.
            PTZInfo NextPTZ = GetNextPanoramaCreatePath();
            // With only two stops the cursor goes past the end here, so finishing happens right
            // after calibration.
            if (IsEndOfPanoramaCreatePath() == false)
            {
                ReqMoveAbsPTZ(NextPTZ.horAngle, NextPTZ.verAngle);
            }
            else
            {
                // The final image is built only when someone listens for completion. Otherwise the
                // sweep just stops and returns home.
                if (del_EndCreatePanoLayout != null)
                {
                    // Buffer for the finished image, sized like midImg with 4 bytes per pixel. The
                    // library fills it.
                    PanoImage panoImg = new PanoImage();
                    panoImg.m_nWidth = imgSize.nWidth;
                    panoImg.m_nHeight = imgSize.nHeight;
                    panoImg.m_nBufferSize = (imgSize.nWidth * imgSize.nHeight) * 4;
                    panoImg.m_btFrame = new byte[panoImg.m_nBufferSize];

                    // The library writes panoramalayout.txt into the layout's IconInfo folder.
                    // SetPanoramaInfo later reloads it with PanoramaMap.jpg.
                    string strPath = GetFilePath();
                    if (del_SendProgressInfo != null)
                    {
                        ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.POSTPOCESSING;
                        ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ERROR_NONE;
                        ProgressInfo.nPerProgress = GET_PANORAMA_NUM;
                        del_SendProgressInfo(ProgressInfo);
                    }
                    // On success the finished image replaces PanoramaMap.jpg before the true
                    // callback and the 100% progress.
                    if (GetPanoImage(panoImg, string.Format("{0}\\panoramalayout.txt", strPath)) == true)
                    {
                        SavePanoramaImage(panoImg);
                        del_EndCreatePanoLayout(true);
                        if (del_SendProgressInfo != null)
                        {
                            ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.END_JOB;
                            ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ERROR_NONE;
                            ProgressInfo.nPerProgress = 100;
                            del_SendProgressInfo(ProgressInfo);
                        }
                    }
                    else
                    {
                        if (del_SendProgressInfo != null)
                        {
                            ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.POSTPOCESSING;
                            ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.GET_PANO_FAILURE;
                            del_SendProgressInfo(ProgressInfo);
                        }
                    }
                }

                // The running flag is cleared before the return-home move, so the camera replies
                // from that move do not restart any stitching.
                bRunningCreatePanoramLayout = false;
                MoveHomePanoramaCreatePath();
            }
        }


        /// <summary>
        /// Worker for the third and later frames. It stitches the latest capture at its reported
        /// angles, saves the running image, then requests the next stop or finishes the sweep the
        /// same way CalculateThread does.
        /// </summary>
        public void AddSourceImageThread(object PtzObject)
        {
            PtzCtrl Ptz = (PtzCtrl)PtzObject;

            // midImg is allocated only by a successful CalculateThread, so without calibration the
            // frame is not stitched but the path still advances.
            if (midImg != null)
            {

                if (del_SendProgressInfo != null)
                {
                    ProgressInfo.nCurrentImageIndex = m_nPanoramaPathIndex;
                    ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.ADD_IMAGE;
                    ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ERROR_NONE;
                    // The cursor equals the number of frames captured so far. For example, the 6th
                    // frame of 12 gives 6/12*60+10 = 40%.
                    ProgressInfo.nPerProgress = CalcPercent(m_nPanoramaPathIndex) + CALCULATE_PROGRESS_NUM;
                    del_SendProgressInfo(ProgressInfo);
                }

                // Uses the reported angles rather than the planned ones, so the frame is placed
                // where the camera actually stopped.
                if (true == AddSourceImage(CreatedPanoImg, Ptz.m_fPan, Ptz.m_fTilt, ref midImg))
                {
                    SavePanoramaImage(midImg);
                    if (del_RevProgressPanoImage != null)
                    {
                        del_RevProgressPanoImage(true);
                    }
                }
                else
                {
                    if (del_SendProgressInfo != null)
                    {
                        ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.ADD_IMAGE;
                        ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ADD_IMAGE_FAILURE;
                        del_SendProgressInfo(ProgressInfo);
                    }
                }
            }

            PTZInfo ptzValue = new CommonLib.PTZInfo();
            ptzValue.horAngle = Ptz.m_fPan;
            ptzValue.verAngle = Ptz.m_fTilt;
            ptzValue.zoomRatio = 1;
            SetCurrentPtzInfo(ptzValue);
            // Takes the next stop and advances the cursor. Once the cursor passes the last stop,
            // the end check below fires and resets it.
            PTZInfo NextPTZ = GetNextPanoramaCreatePath();
            if (IsEndOfPanoramaCreatePath() == false)
            {
                ReqMoveAbsPTZ(NextPTZ.horAngle, NextPTZ.verAngle);
            }
            else
            {
                // Same finishing step as in CalculateThread: fetch the final image and data file,
                // save them, and report the result.
                if (del_EndCreatePanoLayout != null)
                {
                    PanoImage panoImg = new PanoImage();
                    panoImg.m_nWidth = imgSize.nWidth;
                    panoImg.m_nHeight = imgSize.nHeight;
                    panoImg.m_nBufferSize = (imgSize.nWidth * imgSize.nHeight) * 4;
                    panoImg.m_btFrame = new byte[panoImg.m_nBufferSize];

                    string strPath = GetFilePath();
                    if (del_SendProgressInfo != null)
                    {
                        ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.POSTPOCESSING;
                        ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ERROR_NONE;
                        ProgressInfo.nPerProgress = GET_PANORAMA_NUM;
                        del_SendProgressInfo(ProgressInfo);
                    }
                    if (GetPanoImage(panoImg, string.Format("{0}\\panoramalayout.txt", strPath)) == true)
                    {
                        SavePanoramaImage(panoImg);
                        del_EndCreatePanoLayout(true);
                        if (del_SendProgressInfo != null)
                        {
                            ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.END_JOB;
                            ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ERROR_NONE;
                            ProgressInfo.nPerProgress = 100;
                            del_SendProgressInfo(ProgressInfo);
                        }
                    }
                    else
                    {
                        if (del_SendProgressInfo != null)
                        {
                            ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.POSTPOCESSING;
                            ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.GET_PANO_FAILURE;
                            del_SendProgressInfo(ProgressInfo);
                        }
                    }
                }

                // The sweep is over whether or not the final image was produced. The camera is
                // sent back to the first stop.
                bRunningCreatePanoramLayout = false;
                MoveHomePanoramaCreatePath();
            }
        }

        /// <summary>
        /// Handles every camera reply and advances the state machine. A move acknowledgement
        /// (APPLY_PARAM) triggers a position query. A position report (RECEIVE_PARAM) is accepted
        /// or retried, and an accepted report captures a frame and decides which stage handles it.
        /// </summary>
        public void OnResponse(RequestObj ResObj)
        {
            // A reply that arrives while no sweep runs, or without a layout, is answered with a
            // false completion callback and otherwise ignored.
            if (bRunningCreatePanoramLayout == false || m_CurrentLayout == null)
            {
                if (del_EndCreatePanoLayout != null)
                {
                    del_EndCreatePanoLayout(false);
                }
                return;
            }

            if (ResObj.m_lstData.Count > 0)
            {
                // Only the first entry of the reply is examined. Entries that are not PtzCtrl are
                // ignored.
                PtzCtrl CurrentPos = ResObj.m_lstData[0] as PtzCtrl;

                if (CurrentPos != null)
                {
                    if (CurrentPos.m_nAction == PTZ_ACTION.RECEIVE_PARAM)
                    {
                        //Response 받았으나 카메라의 이동 완료가 되지 않았을 경우(요청 했던 위치까지 이동하지 못했을 경우)                                                                        
                        if (CheckCorrectPosition(CurrentPos) == true)
                        {
                            // Without a capture callback, an accepted position is a dead end: no
                            // frame is taken and no further move is requested.
                            if (del_ImageCapture != null)
                            {
                                if (m_CurrentLayout != null)
                                    CreatedPanoImg = del_ImageCapture(m_CurrentLayout.m_PanoramaInfo.m_nPanoramaCamGUID);

                                // The cursor is 1 or 2 for the first two frames, which are
                                // buffered for calibration. From 3 onward, frames are stitched one
                                // at a time.
                                if (m_nPanoramaPathIndex < 3)
                                {
                                    // The frame and its reported angles are added at the same
                                    // point so the two lists stay index-aligned for
                                    // CalculateThread.
                                    m_lstPanoImage.Add(CreatedPanoImg);
                                    PTZInfo ptzValue = new PTZInfo();
                                    ptzValue.horAngle = CurrentPos.m_fPan;
                                    ptzValue.verAngle = CurrentPos.m_fTilt;
                                    ptzValue.zoomRatio = 1;
                                    m_lstPtzInfo.Add(ptzValue);
                                    // Calibration needs two overlapping frames. On the first frame
                                    // the else branch just moves on to stop 1.
                                    if (m_lstPanoImage.Count == 2)
                                    {
                                        if (del_SendProgressInfo != null)
                                        {
                                            ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.PREPROCESSING;
                                            ProgressInfo.nPerProgress = CALCULATE_PROGRESS_NUM;
                                            del_SendProgressInfo(ProgressInfo);
                                        }

                                        // The report is passed to the worker so it can record the
                                        // position and step the path after calibrating.
                                        if (CalcFocalLengthThread == null)
                                        {
                                            CalcFocalLengthThread = new Thread(this.CalculateThread);
                                            CalcFocalLengthThread.Start(CurrentPos);
                                        }
                                        else
                                        {
                                            // A leftover worker from an earlier run is aborted and
                                            // joined before a new one starts, so only one worker
                                            // uses the shared state at a time.
                                            CalcFocalLengthThread.Abort();
                                            CalcFocalLengthThread.Join();
                                            CalcFocalLengthThread = null;
                                            CalcFocalLengthThread = new Thread(this.CalculateThread);
                                            CalcFocalLengthThread.Start(CurrentPos);
                                        }                                        
                                    }
                                    else
                                    {
                                        // After the first frame: record the position and move to
                                        // stop 1, which brings back the second frame.
                                        PTZInfo _ptzValue = new PTZInfo();
                                        _ptzValue.horAngle = CurrentPos.m_fPan;
                                        _ptzValue.verAngle = CurrentPos.m_fTilt;
                                        _ptzValue.zoomRatio = 1;
                                        SetCurrentPtzInfo(_ptzValue);
                                        PTZInfo NextPTZ = GetNextPanoramaCreatePath();
                                        if (IsEndOfPanoramaCreatePath() == false)
                                        {
                                            ReqMoveAbsPTZ(NextPTZ.horAngle, NextPTZ.verAngle);
                                        }                                        
                                    }
                                }
                                else
                                {
                                    // Stitching happens off this thread. The frame itself is
                                    // shared through CreatedPanoImg, not passed in.
                                    if (AddImgThread == null)
                                    {
                                        AddImgThread = new Thread(this.AddSourceImageThread);
                                        AddImgThread.Start(CurrentPos);
                                    }
                                    else
                                    {
                                        // As with calibration, any earlier adding worker is
                                        // aborted and joined before the next one starts.
                                        AddImgThread.Abort();
                                        AddImgThread.Join();
                                        AddImgThread = null;
                                        AddImgThread = new Thread(this.AddSourceImageThread);
                                        AddImgThread.Start(CurrentPos);
                                    }                                    
                                }

                            }
                        }
                        else
                        {
                            // Position outside tolerance: the same target is sent again. Its
                            // acknowledgement leads to a fresh position query, which repeats until
                            // the camera is in place.
                            ReqMoveAbsPTZ(RequiredPTZInfo.horAngle, RequiredPTZInfo.verAngle);
                        }
                    }
                    else if (CurrentPos.m_nAction == PTZ_ACTION.APPLY_PARAM)
                    {
                        // A move was acknowledged, so the actual position is queried before
                        // capturing.
                        ReqGetAbsPTZ();
                    }
                }                
            }            
        }

        /// <summary>
        /// Maps an image count to its share of ADD_IMAGE_NUM. It returns 0 when the cursor is 0 or
        /// the total is not set. For example, 3 of 12 gives (int)(0.25*60) = 15.
        /// </summary>
        public int CalcPercent(int nCurrentIndex)
        {
            int per = 0;

            if ((m_nPanoramaPathIndex > 0) && (ProgressInfo.nTotalImageCount>0))
            {
                // The division is done in double and then truncated, so rounding always goes down.
                per =  (int)((double)nCurrentIndex / ProgressInfo.nTotalImageCount * ADD_IMAGE_NUM);
            }

            return per;
        }
        
        /// <summary>
        /// Sets only the layout. The path, mount type and progress total come from
        /// SetCreatePanoramaPath.
        /// </summary>
        public void SetCurrentLayout(Layout layout)
        {
            m_CurrentLayout = layout;
        }
        
        /// <summary>
        /// Checks the sweep settings against the camera type and fills m_lstPtzMove with the grid
        /// of stops. It also resets all per-run state and seeds the progress total. Error codes are
        /// combined with bitwise OR, and any non-zero result is returned before the path is built.
        /// </summary>
        public PanoramaInfoErrorCode SetCreatePanoramaPath(Layout PanoLayout, bool bUseAutoCreateMode=false)
        {
            m_CurrentLayout = PanoLayout;
            m_bUseAutoCreateMode = bUseAutoCreateMode;

            // Auto mode overwrites the layout's step sizes with 50° pan and 20° tilt. Both lie
            // inside the allowed ranges checked below.
            if (bUseAutoCreateMode == true)
            {
                m_CurrentLayout.m_PanoramaInfo.m_nPanMoveValue = 50;
                m_CurrentLayout.m_PanoramaInfo.m_nTiltMoveValue = 20;
            }

            PanoramaInfoErrorCode nErrorCode = PanoramaInfoErrorCode.NO_ERROR;
            m_CamLoc = CamLocation.NONE;

            // When the camera is not found as a Camera channel, all checks are skipped and the
            // path is built as given.
            var CurrentCam = DataCenter.GetInstance().GetChannel(PanoLayout.m_PanoramaInfo.m_nPanoramaCamGUID) as Camera;

            if (CurrentCam != null)
            {
                if (CurrentCam.ChannelSubType == CHANNEL_SUB_TYPE.MEGA_PTZ_CAM)
                {
                    // A non-dome PTZ camera is treated as desk-mounted whatever its install type.
                    // That install type must still be ceiling or desk to pass the check below.
                    m_CamLoc = CamLocation.DESK_PTZ;
                }
                else if (CurrentCam.ChannelSubType == CHANNEL_SUB_TYPE.MEGA_DOME_PTZ_CAM)
                {
                    if (CurrentCam.m_nInstType == PTZ_INSTALL_TYPE.CEILING)
                    {
                        m_CamLoc = CamLocation.CEILING_DOME;
                    }
                    else if (CurrentCam.m_nInstType == PTZ_INSTALL_TYPE.DESK)
                    {
                        m_CamLoc = CamLocation.DESK_DOME;
                    }
                }                

                // Only the two PTZ camera subtypes are accepted. Any other subtype gets
                // INVALID_CAMERA_TYPE.
                if ((CurrentCam.ChannelSubType == CHANNEL_SUB_TYPE.MEGA_PTZ_CAM)
                    || (CurrentCam.ChannelSubType == CHANNEL_SUB_TYPE.MEGA_DOME_PTZ_CAM))
                {
                    if ((CurrentCam.m_nInstType != PTZ_INSTALL_TYPE.CEILING)
                        && (CurrentCam.m_nInstType != PTZ_INSTALL_TYPE.DESK))
                    {
                        nErrorCode = nErrorCode | PanoramaInfoErrorCode.INVALID_INSTALL_TYPE;
                    }
                }
                else
                {
                    nErrorCode = nErrorCode | PanoramaInfoErrorCode.INVALID_CAMERA_TYPE;
                }

                // Only the start pan (must be ≥ 0) and the end pan (must be ≤ 360) are checked.
                if ((PanoLayout.m_PanoramaInfo.m_nStartPanAngle < 0) || (PanoLayout.m_PanoramaInfo.m_nEndPanAngle > 360))
                {
                    nErrorCode = nErrorCode | PanoramaInfoErrorCode.INVALID_PAN_RANGE;
                }

                if (CurrentCam.ChannelSubType == CHANNEL_SUB_TYPE.MEGA_PTZ_CAM)
                {
                    // Non-dome PTZ cameras allow tilt from -40 to 40.
                    if ((PanoLayout.m_PanoramaInfo.m_nStartTiltAngle < -40) || (PanoLayout.m_PanoramaInfo.m_nEndTiltAngle > 40))
                    {
                        nErrorCode = nErrorCode | PanoramaInfoErrorCode.INVALID_TILT_RANGE;
                    }
                }
                else if (CurrentCam.ChannelSubType == CHANNEL_SUB_TYPE.MEGA_DOME_PTZ_CAM)
                {
                    // Dome cameras have a tighter lower tilt bound of -15, with the same upper
                    // bound of 40.
                    if ((PanoLayout.m_PanoramaInfo.m_nStartTiltAngle < -15) || (PanoLayout.m_PanoramaInfo.m_nEndTiltAngle > 40))
                    {
                        nErrorCode = nErrorCode | PanoramaInfoErrorCode.INVALID_TILT_RANGE;
                    }
                }

                // The pan step must be between 40 and 55 degrees inclusive.
                if ((PanoLayout.m_PanoramaInfo.m_nPanMoveValue < 40) || (PanoLayout.m_PanoramaInfo.m_nPanMoveValue > 55)) 
                {
                        nErrorCode = nErrorCode | PanoramaInfoErrorCode.INVALID_PAN_MOVE;
                }

                // The tilt step must be between 15 and 30, or exactly 0. A step of 0 means a
                // single row at the start tilt.
                if ((PanoLayout.m_PanoramaInfo.m_nTiltMoveValue < 15) || (PanoLayout.m_PanoramaInfo.m_nTiltMoveValue > 30))
                {
                    if (PanoLayout.m_PanoramaInfo.m_nTiltMoveValue != 0)
                    {
                        nErrorCode = nErrorCode | PanoramaInfoErrorCode.INVALID_TILT_MOVE;
                    }
                }

                // On any error, the path and the per-run state from a previous call are left
                // untouched.
                if (nErrorCode != PanoramaInfoErrorCode.NO_ERROR)
                {
                    return nErrorCode;
                }
            }


            // Starts a new run: the cursor goes back to 1, the frames are dropped and the running
            // image is cleared, so CalculateThread will allocate a fresh one.
            m_nPanoramaPathIndex = 1;
            CreatedPanoImg = null;
            midImg = null;
            m_lstPanoImage.Clear();
            m_lstPtzInfo.Clear();

            System.Drawing.Point StartPoint = new System.Drawing.Point(PanoLayout.m_PanoramaInfo.m_nStartPanAngle, PanoLayout.m_PanoramaInfo.m_nStartTiltAngle);
            System.Drawing.Point EndPoint = new System.Drawing.Point(PanoLayout.m_PanoramaInfo.m_nEndPanAngle, PanoLayout.m_PanoramaInfo.m_nEndTiltAngle);
            int PanMoveValue = PanoLayout.m_PanoramaInfo.m_nPanMoveValue;
            int TiltMoveValue = PanoLayout.m_PanoramaInfo.m_nTiltMoveValue;
            m_lstPtzMove.Clear();

            List<System.Drawing.Point> ListPtz = new List<System.Drawing.Point>();
            // Counts the stops per row, adding one when the span is not a whole number of steps.
            // For example, 0 to 120 with step 50: 120/50 = 2, plus 1 = 3, plus 1 for the remainder
            // 20 = 4 stops.
            int nPanCount = (EndPoint.X - StartPoint.X) / PanMoveValue + 1;

            if ((EndPoint.X - StartPoint.X) % PanMoveValue != 0)
            {
                ++nPanCount;
            }
            
            int nTiltCount=1;

            // Rows are counted the same way as pan stops. For example, -10 to 30 with step 20
            // gives 40/20 + 1 = 3 rows with no remainder.
            if(TiltMoveValue!=0)
            {
                nTiltCount = (EndPoint.Y - StartPoint.Y) / TiltMoveValue + 1;
                if ((EndPoint.Y - StartPoint.Y) % TiltMoveValue != 0)
                {
                    ++nTiltCount;
                }
            }
            
            // Rows are outer and pan inner, and every row starts again at the start pan.
            // Continuing the examples, this gives 3 × 4 = 12 stops.
            for (int i = 0; i < nTiltCount; ++i)
            {
                int nTiltAngle = StartPoint.Y + (i * TiltMoveValue);
                //limit the value of tilt of bottom row
                if (StartPoint.Y + (i * TiltMoveValue) > EndPoint.Y)
                {
                    // A last row that would overshoot is placed on the end tilt.
                    nTiltAngle = EndPoint.Y;
                }
                for (int j = 0; j < nPanCount; ++j)
                {
                    System.Drawing.Point pointValue = new System.Drawing.Point();
                    int nPanAngle = StartPoint.X + (j * PanMoveValue);

                    // The last pan stop is clamped to the end pan. In the 0 to 120 example the
                    // stops are 0, 50, 100 and then 120 instead of 150.
                    if (nPanAngle > EndPoint.X)
                    { 
                        pointValue.X = EndPoint.X;
                    }
                    else
                    {
                        pointValue.X = nPanAngle;                    
                    }
                    
                    pointValue.Y = nTiltAngle;
                    
                    ListPtz.Add(pointValue);
                }
            }

            // The grid is built in a local list and swapped in at the end.
            m_lstPtzMove = ListPtz;

                // The total image count equals the number of stops, which CalcPercent divides by.
                ProgressInfo.nCurrentImageIndex = 1;
                ProgressInfo.nTotalImageCount = m_lstPtzMove.Count;
                ProgressInfo.nPerProgress = 0;
                ProgressInfo.progressStat = PanoProgressInfo.ProgressStatus.PREPROCESSING;
                ProgressInfo.ErrorCode = PanoProgressInfo.ERROR_CODE.ERROR_NONE;

            return PanoramaInfoErrorCode.NO_ERROR;
        }

        
        /*  ------------------------------------[] C# part of PanoramaLayoutLib Wrapper [] ------------------------------------*/
        
        public Boolean InitPanorama(Layout.Panorama panoramaInfo, int nSourceImgWidth, int nSourceImgHeight)
        {
            // Forwards the sweep's angle ranges and frame size to the library, with a fixed 0.5
            // and the mount type as an int. This overload relies on a prior CalculateFocalLength.
            return m_PanoramaLayout.InitPanorama(panoramaInfo.m_nStartPanAngle, panoramaInfo.m_nEndPanAngle,
                panoramaInfo.m_nStartTiltAngle, panoramaInfo.m_nEndTiltAngle,
                nSourceImgWidth, nSourceImgHeight,
                0.5f, (int)m_CamLoc);
        }

        public Boolean InitPanorama(Layout.Panorama panoramaInfo, int nSourceImgWidth, int nSourceImgHeight, float HorFov, float VerFov)
        {
            // Auto-mode variant that also passes horizontal and vertical field of view instead of
            // relying on calibration.
            return m_PanoramaLayout.InitPanorama(panoramaInfo.m_nStartPanAngle, panoramaInfo.m_nEndPanAngle,
                panoramaInfo.m_nStartTiltAngle, panoramaInfo.m_nEndTiltAngle,
                nSourceImgWidth, nSourceImgHeight,
                0.5f, (int)m_CamLoc, HorFov, VerFov);
        }

        // add a image in midimg by current ptz with ptz position which is horAngle, verAngle
        public Boolean AddSourceImage(PanoImage PanoImg, float horAngle, float verAngle, ref PanoImage PanoCurrentPanoImg)
        {
            // The running image is passed by reference and the library writes into its frame
            // buffer.
            return m_PanoramaLayout.AddSourceImage(PanoImg, horAngle, verAngle, PanoCurrentPanoImg);
        }

        public Boolean CalculateFocalLength(List<PanoImage> lstPanoImg, int numImg, double panDegree)
        {
            // Calibrates from the buffered frames using the pan step in degrees between them.
            return m_PanoramaLayout.CalculateFocalLength(lstPanoImg, numImg, panDegree);
        }

        //Convert to BGRA Foramt
        public byte[] ConvertBGRAImage(Bitmap btImage)
        {
            // Packs pixels into a tight 4-bytes-per-pixel buffer with no row padding. Pixel (x, y)
            // starts at y*Width*4 + x*4, so x = 2, y = 1 in a 10-pixel-wide image starts at byte
            // 48.
            int nBufferSize = btImage.Width * btImage.Height * 4;

            byte[] midBuffer = new byte[nBufferSize];

            int nLineSize = btImage.Width * 4;

            for (int i = 0; i < btImage.Height; i++)
            {
                for (int j = 0; j < btImage.Width; j++)
                {
                    System.Drawing.Color pixelValue = btImage.GetPixel(j, i);

                    midBuffer[i * nLineSize + j * 4] = pixelValue.B;
                    midBuffer[i * nLineSize + j * 4 + 1] = pixelValue.G;
                    // The fourth byte of each pixel is never written, so it stays 0 from the new
                    // array.
                    midBuffer[i * nLineSize + j * 4 + 2] = pixelValue.R;
                }
            }

            return midBuffer;
        }
        //Get the Complete Panorama Image and this is the same as DLL's
        public Boolean GetPanoImage(PanoImage PanoImg, string FilePath)
        {
            // Fills PanoImg with the finished panorama and writes the library's data file to
            // FilePath.
            return m_PanoramaLayout.GetPanoImage(PanoImg, FilePath);
        }

        //Calculate CameraAnlge and Zoom Ratio by PTZ Pos on Panorama Image    
        public PTZInfo GetPTZInfoByRect(System.Drawing.Rectangle rect)
        {
            PTZInfo ptzValue = new PTZInfo();

            // Converts a rectangle on the panorama into camera angles and zoom, which the library
            // writes into ptzValue.
            m_PanoramaLayout.GetCameraAngleAndZoomRatio(rect.Width, rect.Height, rect.X, rect.Y, ptzValue);

            return ptzValue;
        }
        //Get a rectangle coordinate value on panoramamap. (Include Angle Fitting)
        public Boolean GetRectByPTZInfo(PanoImage PanoImg, float horAngle, float verAngle, float zoomRatio, ref System.Drawing.Rectangle NewRectangle)
        {
            PanoramaRectInfo panoRectInfo = new PanoramaRectInfo();

            // The rectangle is copied out even when the library returns false, so the caller must
            // check the result before using it.
            Boolean DLLreturnValue = m_PanoramaLayout.GetViewAngleAndCoordinate(horAngle, verAngle, zoomRatio, PanoImg, panoRectInfo);

            NewRectangle.Width = panoRectInfo.nWidth;
            NewRectangle.Height = panoRectInfo.nHeight;
            NewRectangle.X = panoRectInfo.nX;
            NewRectangle.Y = panoRectInfo.nY;

            return DLLreturnValue;
        }

        //Layout_PanoramaIndex 폴더 경로 통합
        public string GetFilePath()
        {
            // The model type picks the subfolder. Model types not listed leave it empty.
            string strType = string.Empty;
            if (CommUtil.GetModelType() == MODEL_TYPE.Console)
                strType = @"\Console";
            else if (CommUtil.GetModelType() == MODEL_TYPE.ConfigurationManager)
                strType = @"\ConfigurationManager";
            else if (CommUtil.GetModelType() == MODEL_TYPE.VMD)
                strType = @"\VMD";
            string strPath = CommUtil.GetDBPath();
            // The per-layout folder holds both PanoramaMap.jpg and panoramalayout.txt. The same
            // layout is rebuilt by SetPanoramaInfo from a layout Uuid.
            string panoramLayoutPath = string.Format(@"{0}\{1}\Layout\Layout_{2}\IconInfo", strPath, strType, m_CurrentLayout.Uuid);

            // Created on demand so that the later image save and the library's data-file write do
            // not fail on a missing folder.
            if (!Directory.Exists(panoramLayoutPath))
                Directory.CreateDirectory(panoramLayoutPath);

            return panoramLayoutPath;
        }

        public void SavePanoramaImage(PanoImage PanoImg)
        {
            // Without a layout there is no folder to save into, so the call does nothing.
            if (m_CurrentLayout == null)
                return;

            string strFilePath = GetFilePath();                        
            string strPath = String.Format(@"{0}\PanoramaMap.jpg", strFilePath);
            // Format32bppArgb stores each pixel in memory as B, G, R, A. That matches the BGRA
            // buffers used here, so the bytes can be copied in one block.
            System.Drawing.Bitmap Saveimg = new System.Drawing.Bitmap(PanoImg.m_nWidth, PanoImg.m_nHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData Bmpdata = Saveimg.LockBits(new System.Drawing.Rectangle(0, 0, Saveimg.Width, Saveimg.Height), ImageLockMode.WriteOnly, Saveimg.PixelFormat);

            // Copies the whole buffer in one block. At 4 bytes per pixel the bitmap stride equals
            // Width*4, so the rows line up.
            System.Runtime.InteropServices.Marshal.Copy(PanoImg.m_btFrame, 0, Bmpdata.Scan0, PanoImg.m_btFrame.Length);
            Saveimg.UnlockBits(Bmpdata);

            // Overwrites the same PanoramaMap.jpg each time, including after every stitched frame
            // during the sweep.
            Saveimg.Save(strPath, System.Drawing.Imaging.ImageFormat.Jpeg);       
        }

        public Boolean SetPanoramaInfo(Guid nLayoutUID)
        {
            // Reloads a saved panorama for the given layout into the library so that view mapping
            // calls work without a new sweep. It returns false when the folder or either file is
            // missing.
            Boolean returnValue = false;

            PanoImage TempPanoImg = new PanoImage();

            string strType = string.Empty;
            if (CommUtil.GetModelType() == MODEL_TYPE.Console)
                strType = @"\Console";
            else if (CommUtil.GetModelType() == MODEL_TYPE.ConfigurationManager)
                strType = @"\ConfigurationManager";
            else if (CommUtil.GetModelType() == MODEL_TYPE.VMD)
                strType = @"\VMD";
            string strPath = CommUtil.GetDBPath();
            string panoramLayoutPath = string.Format(@"{0}\{1}\Layout\Layout_{2}\IconInfo", strPath, strType, nLayoutUID);

            // All three must exist. A map without its data file, or the reverse, is not loaded.
            if (Directory.Exists(panoramLayoutPath) &&
                File.Exists(string.Format(@"{0}\panoramalayout.txt", panoramLayoutPath)) &&
                File.Exists(string.Format(@"{0}\PanoramaMap.jpg", panoramLayoutPath)))
            {
                // The JPEG is decoded and converted to the same BGRA layout that SavePanoramaImage
                // wrote.
                Bitmap img = new Bitmap(string.Format(@"{0}\PanoramaMap.jpg", panoramLayoutPath));
                TempPanoImg.m_nWidth = img.Width;
                TempPanoImg.m_nHeight = img.Height;
                TempPanoImg.m_nBufferSize = (img.Width * img.Height) * 4;

                // ConvertBGRAImage reads pixel by pixel with GetPixel, so load time grows with the
                // image's pixel count.
                TempPanoImg.m_btFrame = ConvertBGRAImage(img);
                img.Dispose();

                // The image and the data file are given to the library together. The library's
                // result is returned unchanged.
                returnValue = m_PanoramaLayout.SetPanoramaInfo(TempPanoImg, string.Format(@"{0}\panoramalayout.txt", panoramLayoutPath));
            }

            

            return returnValue;
        }

        public PanoSize GetPanoSize()
        {
            PanoSize tempPanoSize = new PanoSize();

            // The library writes the current panorama size into the new object. It is meaningful
            // only after InitPanorama or SetPanoramaInfo.
            m_PanoramaLayout.GetPanoSize(tempPanoSize);

            return tempPanoSize;
        }

        public PTZInfo GetCorrectedAngle(PanoImage PanoImg, int x, int y, int viewWidth)
        {
            PTZInfo tempPTZInfoValue = new PTZInfo();

            // Maps a point on the panorama, at the given view width, to camera angles written into
            // the returned PTZInfo.
            m_PanoramaLayout.GetCorrectedAngle(PanoImg, x, y, viewWidth, tempPTZInfoValue);

            return tempPTZInfoValue;
        }

        /// <summary>
        /// Mount types passed to the library as their int values. NONE (-1) stays when the camera
        /// is missing or its subtype and install type do not match a case.
        /// </summary>
        public enum CamLocation : int
        {
            NONE = -1,
            CEILING_DOME = 0,
            DESK_DOME = 1,
            DESK_PTZ = 2,
        }

        /// <summary>
        /// Results of SetCreatePanoramaPath. Several failures are merged with bitwise OR into one
        /// value.
        /// </summary>
        public enum PanoramaInfoErrorCode : int
        {
            NO_ERROR = 0,
            INVALID_CAMERA_TYPE = 1,
            INVALID_INSTALL_TYPE = 2,
            INVALID_PAN_RANGE = 3,
            INVALID_TILT_RANGE = 4,
            INVALID_PAN_MOVE = 5,
            INVALID_TILT_MOVE = 6,
        }
    }
}
