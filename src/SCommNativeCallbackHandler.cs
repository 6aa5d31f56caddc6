/*
 * Receives driver callbacks that arrive as Win32 WM_COPYDATA messages at a control's window and
 * turns them into .NET events. The driver is given the window through CallbackWnd. WndProc decodes
 * each WM_COPYDATA whose dwData equals DRV_CALLBACK into an id, an integer data value and an ASCII
 * text, and the id picks which subscribed handler list runs. Subscribers attach through the event
 * accessors, which store handlers in private delegate fields that WndProc reads. Messages that are
 * not callbacks go to the base control's processing.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ElveRo.CALLAREL.SCommUtil.Interfaces;


namespace ElveRo.CALLAREL.SCommNative {
    /// <summary>
    /// Implementation of SCommUtil.Interfaces.ISCommCallbackHandler 
    /// </summary>
    /// <remarks>This implementation is based on the Windows Control type and uses the DRV_CALLBACK messages sent by the
    /// communication driver via message-passing.  Required member variables are added to a Windows.Forms.Control
    /// via deriviation.  
    /// </remarks>
    public class SCommNativeCallbackHandler : Control, ISCommCallbackHandler {

        /// <summary>
        /// Win32 message number for WM_COPYDATA; its lParam points to a COPYDATASTRUCT that
        /// describes the block of bytes the sender passed.
        /// </summary>
        private const int WM_COPYDATA = 0x4A;

        /// <summary>
        /// Sequential layout mirrors the native COPYDATASTRUCT so Message.GetLParam can marshal it
        /// field by field; dwData is pointer-sized, so WndProc casts it to long before comparing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct COPYDATASTRUCT {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Only DRV_CALLBACK is used here; counting up from DRV_RETRY = 100 it has the value 102,
        /// which dwData must equal for a message to count as a callback.
        /// </summary>
        protected enum CallbackCode {
            DRV_RETRY = 100,
            DRV_IOPENDING,
            DRV_CALLBACK,
            DRV_NOIMP,
            DRV_PASSWORD,
            DRV_DISCONNECT,
            DRV_ENQUERY,
            DRV_SEQNUM,
        }

        /// <summary>
        /// Ids read from the callback payload, numbered from 0; MSGYESNO (9), PROGRESS_TXT (10) and
        /// any value outside the list have no case in WndProc and reach OnUnknownCallback with
        /// their raw number.
        /// </summary>
        protected enum ComCallbackCode {
            PCD_CALLBACK_OPEN,
            PCD_CALLBACK_TEXT,
            PCD_CALLBACK_PROGRESS,
            PCD_CALLBACK_ASKCANCEL,
            PCD_CALLBACK_CLOSE,
            PCD_CALLBACK_ENABLESTOP,
            PCD_CALLBACK_MSGOK,
            PCD_CALLBACK_MSGOKCANCEL,
            PCD_CALLBACK_MSGBUTTON,
            PCD_CALLBACK_MSGYESNO,
            PCD_CALLBACK_PROGRESS_TXT
        }

        public SCommNativeCallbackHandler() {

        }


        /// <summary>
        /// Backing fields for the events below; WndProc invokes them directly, and a null field
        /// means no handler is subscribed for that id.
        /// </summary>
        private DCallbackNotification mOnCallbackOpen;
        private DCallbackNotification mOnCallbackText;
        private DCallbackNotification mOnCallbackProgress;
        private DCallbackNotification mOnCallbackAskCancel;
        private DCallbackNotification mOnCallbackClose;
        private DCallbackNotification mOnCallbackEnableStop;
        private DCallbackNotification mOnCallbackMsgOk;
        private DCallbackNotification mOnCallbackMsgOkCancel;
        private DCallbackNotification mOnCallbackMsgButton;
        private DUnknownCallbackNotificaton mOnUnknownCallback;

        #region ISCommCallbackHandler Members

        public event DCallbackNotification OnCallbackOpen {
            add { mOnCallbackOpen += value; }
            remove { mOnCallbackOpen -= value; }
        }

        public event DCallbackNotification OnCallbackText {
            add { mOnCallbackText += value; }
            remove { mOnCallbackText -= value; }
        }

        public event DCallbackNotification OnCallbackProgress {
            add { mOnCallbackProgress += value; }
            remove { mOnCallbackProgress -= value; }
        }

        public event DCallbackNotification OnCallbackAskCancel {
            add { mOnCallbackAskCancel += value; }
            remove { mOnCallbackAskCancel -= value; }
        }

        public event DCallbackNotification OnCallbackClose {
            add { mOnCallbackClose += value; }
            remove { mOnCallbackClose -= value; }
        }

        public event DCallbackNotification OnCallbackEnableStop {
            add { mOnCallbackEnableStop += value; }
            remove { mOnCallbackEnableStop -= value; }
        }

        public event DCallbackNotification OnCallbackMsgOk {
            add { mOnCallbackMsgOk += value; }
            remove { mOnCallbackMsgOk -= value; }
        }

        public event DCallbackNotification OnCallbackMsgOkCancel {
            add { mOnCallbackMsgOkCancel += value; }
            remove { mOnCallbackMsgOkCancel -= value; }
        }

        public event DCallbackNotification OnCallbackMsgButton {
            add { mOnCallbackMsgButton += value; }
            remove { mOnCallbackMsgButton -= value; }
        }

        public event DUnknownCallbackNotificaton OnUnknownCallback {
            add { mOnUnknownCallback += value; }
            remove { mOnUnknownCallback -= value; }
        }

        /// <summary>
        /// Handle to pass to the driver as the callback target; reading Control.Handle creates the
        /// window if it does not exist yet, and its messages are processed on the thread that
        /// created it.
        /// </summary>
        public IntPtr CallbackWnd {
            get { return Handle; }
        }


        #endregion

        /// <summary>
        /// Override of the WndProc function.  This will intercept DRV_CALLBACK messages and fire the appropriate callback
        /// events
        /// </summary>
        /// <remarks>This is an override of the underlying Windows.Forms.Control WndProc function.</remarks>
        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_COPYDATA) {
                COPYDATASTRUCT copyData = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
                bool isCallback = (long)copyData.dwData == (int)CallbackCode.DRV_CALLBACK;
                if (isCallback) {
                    // Payload layout read below: a 4-byte total size, a 4-byte id, a 4-byte data
                    // value, then text bytes; pt moves forward 4 bytes after each int is read.
                    long pt = (long)copyData.lpData;
                    int sz = Marshal.ReadInt32(new IntPtr(pt));
                    pt += Marshal.SizeOf(sz);
                    ComCallbackCode id = (ComCallbackCode)Marshal.ReadInt32(new IntPtr(pt));
                    pt += Marshal.SizeOf((int)id);
                    int data = Marshal.ReadInt32(new IntPtr(pt));
                    pt += Marshal.SizeOf(data);

                    // The three header ints take 12 bytes, so the rest of the declared size is
                    // text. Example: sz = 18 gives textSize 6; six bytes are copied and decoded,
                    // and the last character is dropped, leaving 5 characters. With sz of 12 or
                    // less the text stays empty.
                    int textSize = sz - 12;
                    string text = "";
                    if (textSize > 0) {
                        byte[] bytes = new byte[textSize];
                        Marshal.Copy(new IntPtr(pt), bytes, 0, textSize);
                        text = Encoding.ASCII.GetString(bytes);
                        text = text.Substring(0, text.Length - 1);
                    }
                    // Each id runs only its own handler list, passing the data value and text;
                    // handler return values are not used, and m.Result is not set here.
                    switch (id) {
                        case ComCallbackCode.PCD_CALLBACK_OPEN:
                            if (mOnCallbackOpen != null)
                                mOnCallbackOpen(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_TEXT:
                            if (mOnCallbackText != null)
                                mOnCallbackText(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_PROGRESS:
                            if (mOnCallbackProgress != null)
                                mOnCallbackProgress(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ASKCANCEL:
                            if (mOnCallbackAskCancel != null)
                                mOnCallbackAskCancel(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_CLOSE:
                            if (mOnCallbackClose != null)
                                mOnCallbackClose(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ENABLESTOP:
                            if (mOnCallbackEnableStop != null)
                                mOnCallbackEnableStop(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOK:
                            if (mOnCallbackMsgOk != null)
                                mOnCallbackMsgOk(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOKCANCEL:
                            if (mOnCallbackMsgOkCancel != null)
                                mOnCallbackMsgOkCancel(data, text);
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGBUTTON:
                            if (mOnCallbackMsgButton != null)
                                mOnCallbackMsgButton(data, text);
                            break;
                        // Ids without their own case, including MSGYESNO and PROGRESS_TXT, reach
                        // the unknown-callback handlers with the id as an int.
                        default:
                            if (mOnUnknownCallback != null)
                                mOnUnknownCallback((int)id, data, text);
                            break;
                    }
                }
                else {
                    // WM_COPYDATA messages with any other dwData are left to the base control.
                    base.WndProc(ref m);
                }
            }
            else {
                base.WndProc(ref m);
            }
        }
    }


}
