/*
 * Uploads a firmware file to a device over FTP in binary mode and reports the outcome.
 * StartUploadFirmwareAsync starts an asynchronous FtpWebRequest, and AsyncUploadFirmwareCallback
 * streams the data in 4 KB blocks, raising progress events. It then reads the server reply, raises
 * the finished event and stores the result. StartUploadFirmware wraps this as a blocking call: it
 * opens the file, waits on _WaitEvent, which the callback sets, and returns _lastResult. These two
 * fields are shared, so one instance handles one upload at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace ZenroTix
{
    public class FtpFirmwareUpdate
    {
        /// <summary>
        /// Uri, User, Pwd and DataStream must be non-null. Firmware is the file path used only by
        /// StartUploadFirmware.
        /// </summary>
        public class FtpFirmwareUpdateParameter
        {
            public Uri Uri;
            public string User;
            public string Pwd;
            public string Firmware;
            public Stream DataStream;
        }
        public class FtpFirmwareUpdateResult
        {
            public bool FirmwareUpdateSuccessful;
            public FtpStatusCode StatusCode;
            public string StatusDescription = string.Empty;
            public FtpFirmwareUpdateParameter Param;
            public Exception Exception;
            /// <summary>
            /// Returns "True" on success, otherwise "StatusCode=…|Description=…" with the exception
            /// text appended when there is one.
            /// </summary>
            public override string ToString()
            {
                if (FirmwareUpdateSuccessful)
                {
                    return FirmwareUpdateSuccessful.ToString();
                }
                string retVal = "StatusCode=" + StatusCode.ToString() + "|" + "Description=" + StatusDescription;
                if (Exception != null)
                {
                    retVal += "|" + Exception.ToString();
                }
                return retVal;
            }
        }

        #region thread firmware upload
        /// <summary>
        /// When false, the request keeps FtpWebRequest's default, which is passive mode.
        /// </summary>
        private bool _useActiveFTPConnection;
        public bool UseActiveFTP
        {
            get
            {
                return _useActiveFTPConnection;
            }
            set
            {
                _useActiveFTPConnection = value;
            }
        }

        /// <summary>
        /// Holds the result of the last finished upload. A second upload on the same instance
        /// overwrites it.
        /// </summary>
        public FtpFirmwareUpdateResult _lastResult;

        public delegate void UploadFinishedEventHandler(FtpFirmwareUpdateResult Result);
        private UploadFinishedEventHandler _onFtpUploadFinished;
        public event UploadFinishedEventHandler OnFtpUploadFinished
        {
            // Synchronized locks the instance, so subscribing and unsubscribing from several
            // threads cannot lose a handler.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _onFtpUploadFinished += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _onFtpUploadFinished -= value;
            }
        }
        
        public delegate void UploadProgressEventHandler(int percent, FtpFirmwareUpdateParameter param);
        private UploadProgressEventHandler _onFtpUploadProgress;
        public event UploadProgressEventHandler OnFtpUploadProgress
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                _onFtpUploadProgress += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                _onFtpUploadProgress -= value;
            }
        } 
        int _nMaxUploadWorkerThreads=4; //Default Value for backward compatibility

        /// <summary> 
        /// Constructor to make sure argument is passed.
        /// </summary>
        /// <param name="MaxUploadWorkerThreads">Number Threads for multithreaded Upload</param>
        public FtpFirmwareUpdate(int MaxUploadWorkerThreads)
        {
            _nMaxUploadWorkerThreads=MaxUploadWorkerThreads;
        }

        /// <summary>
        /// The opened file is closed here after the wait, so this method owns the stream. A file
        /// that cannot be opened throws before any request starts.
        /// </summary>
        public FtpFirmwareUpdateResult StartUploadFirmware(FtpFirmwareUpdateParameter Param)
        {
            FileStream tmpStream = new FileStream(Param.Firmware, FileMode.Open, FileAccess.Read);
            Param.DataStream = tmpStream;
            // Must exist before the callback runs, because the callback always sets it.
            _WaitEvent = new ManualResetEvent(false);
            StartUploadFirmwareAsync(Param);
            _WaitEvent.WaitOne();
            _WaitEvent.Close();
            Param.DataStream.Close();
            return _lastResult;
        }

        /// <summary>
        /// Returns right after the request begins. Callers of this method directly must create
        /// _WaitEvent beforehand and close DataStream themselves.
        /// </summary>
        public void StartUploadFirmwareAsync(FtpFirmwareUpdateParameter Param)
        {
            if ((Param.Uri == null) || (Param.User == null) || (Param.Pwd == null)||(Param.DataStream==null))
            {
                throw new ArgumentNullException();
            }
            FtpWebRequest clReq = (FtpWebRequest)System.Net.FtpWebRequest.Create(Param.Uri);
            // A null proxy makes the request connect to the device directly instead of through any
            // system proxy.
            clReq.Proxy  = null;
            clReq.UseBinary = true;
            if (_useActiveFTPConnection)
            {
                clReq.UsePassive = false; //Use active connection
            }
            clReq.Method = WebRequestMethods.Ftp.UploadFile;
            clReq.Credentials = new NetworkCredential(Param.User, Param.Pwd);

            // Create the state object.
            AsyncGetRequestStreamContext asyncContext = new AsyncGetRequestStreamContext();
            // Add the request object to it.
            asyncContext.Request = clReq;
            // Add the state object.
            asyncContext.Param = Param;
            clReq.BeginGetRequestStream(new AsyncCallback(AsyncUploadFirmwareCallback), asyncContext);
        }

        class AsyncGetRequestStreamContext
        {
            // Holds the request.
            public FtpWebRequest Request;

            // Holds the Operation.
            public FtpFirmwareUpdateParameter Param;
        }

        private void AsyncUploadFirmwareCallback(IAsyncResult obj)
        {
            AsyncGetRequestStreamContext asyncContext = (AsyncGetRequestStreamContext)(obj.AsyncState);
            FtpFirmwareUpdateResult ftpResult = new FtpFirmwareUpdateResult();
            ftpResult.Param = asyncContext.Param;
            Stream requestStream = null;
            try
            {
                // Failures from here to the server reply are caught and stored in the result
                // instead of being thrown. The callback may run on a thread-pool thread.
                requestStream = asyncContext.Request.EndGetRequestStream(obj);

                int readBytes;
                const int BufferSize = 4096;
                long currentFilePos = 0;
                long fileSize = asyncContext.Param.DataStream.Length; // FileSize
                byte[] buffer = new byte[BufferSize];
                while ((readBytes = asyncContext.Param.DataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (_onFtpUploadProgress != null)
                    {
                        // The position only advances while a progress handler is attached. A
                        // 10000-byte file reports 40, 81 and 100, each before its block is
                        // written.
                        currentFilePos += readBytes;
                        double percent = 100d / fileSize * currentFilePos;
                        _onFtpUploadProgress((int)percent, ftpResult.Param);
                    }
                    // Each block write may take at most 10 seconds before it fails.
                    requestStream.WriteTimeout = 10000; // 10s
                    requestStream.Write(buffer, 0, readBytes);
                }
                requestStream.Close();

                // The upload only completes once the request stream is closed, and GetResponse
                // then waits for the server's final reply.
                FtpWebResponse clRsp = (FtpWebResponse)asyncContext.Request.GetResponse();
                clRsp.Close();
                
                //// Eval Result
                ftpResult.StatusCode = clRsp.StatusCode;
                ftpResult.StatusDescription = clRsp.StatusDescription;
                // Only status 226 (closing data connection) counts as success.
                ftpResult.FirmwareUpdateSuccessful = (clRsp.StatusCode == FtpStatusCode.ClosingData);
            }
            catch (Exception ex)
            {
                ftpResult.FirmwareUpdateSuccessful = false;
                ftpResult.Exception = ex;
            }
            finally
            {
                if (requestStream != null)
                {
                    // Closes the data connection also when a write failed.
                    requestStream.Close();
                    requestStream = null;
                }
                // Handlers run on the callback's thread, before _lastResult is updated and before
                // the waiting caller is released.
                if (_onFtpUploadFinished != null)
                {
                    _onFtpUploadFinished(ftpResult);
                }
                _lastResult = ftpResult;
                // Releases StartUploadFirmware, which then reads _lastResult.
                _WaitEvent.Set();
            }
        }
        ManualResetEvent _WaitEvent;
        #endregion
    }
}
