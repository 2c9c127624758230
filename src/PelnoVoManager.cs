namespace PelnoVo
{
    /// <summary>
    /// The public way to get an encoder: creates each encoder and hands it back as an INETmcEncoder.
    /// </summary>
    public class PelnoVoManager
    {
        /// <summary>
        /// Create an AxxonNext (previously mediaCapture) MP4 encoder
        /// </summary>
        /// <param name="appHandle">the window handle to the middleware application</param>
        /// <param name="msgID">the Windows message used by the encoder for call backs</param>
        /// <param name="clipMsgID">the Windows message used by the clip encoder for call backs</param>
        /// <param name="blackboxMsgID">the Windows message used by the countdown encoder for call backs</param>
        public static INETmcEncoder CreateMP4(int appHandle, int msgID, int clipMsgID, int blackboxMsgID)
        {
            return new PelnoVoMP4(appHandle, msgID, clipMsgID, blackboxMsgID);
        }

        /// <summary>
        /// Create a Digital Video Inspector DVR encoder
        /// </summary>
        /// <param name="appHandle">window handle of parent</param>
        /// <param name="msgID">windows message ID for messages sent back to parent window</param>
        /// <param name="useWinMsg">use windows messages for recording in the window instead of udp</param>
        /// <param name="udpPort">port number to use for listening to the recording in the window</param>
        public static INETmcEncoder CreateDVR(int appHandle, int msgID, int useWinMsg, int udpPort)
        {
            return new PelnoVoDVR(appHandle, msgID, useWinMsg, udpPort);
        }
    }
}
