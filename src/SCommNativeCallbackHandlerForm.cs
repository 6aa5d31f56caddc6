/*
 * Hosts the driver callback window as a hidden Form whose messages are pumped on a thread of its
 * own, and turns each WM_COPYDATA callback into a .NET event whose handler result goes back as the
 * message result. CreateCallbackForm starts MessagePumpThread, which builds the form, creates its
 * handle, publishes it through a Transfer object and then loops on Application.DoEvents until the
 * form is disposed. The caller waits for the Ready flag and then returns the form. WndProc runs on
 * that pump thread; it checks the payload size, decodes a fixed header plus ASCII text and
 * dispatches by id to the subscribed delegate fields.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ElveRo.CALLAREL.SCommUtil.Interfaces;


namespace ElveRo.CALLAREL.SCommNative {
    public class SCommNativeCallbackHandlerForm : Form, ISCommCallbackHandler {

        private const int WM_COPYDATA = 0x4A;

        [StructLayout(LayoutKind.Sequential)]
        protected struct COPYDATASTRUCT {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Fixed header at the start of the callback payload: total size, id and data value, each 4
        /// bytes because the enum is int-based. That makes 12 bytes in all, the minimum cbData
        /// WndProc accepts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct PCALLBACKSTRUCT {
            public int m_Size;
            public ComCallbackCode m_ID;
            public int m_Data;
        }

        /// <summary>
        /// DRV_CALLBACK evaluates to 102 and is the only member compared; dwData must match it.
        /// </summary>
        protected enum CallbackCode  {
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
        /// Ids carried in m_ID, numbered from 0; MSGYESNO, PROGRESS_TXT and any other value without
        /// a case go to the unknown-callback handlers.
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

        #region IDisposable Members

        /// <summary>
        /// Designer pattern: the components container is disposed only on explicit disposal, then
        /// base disposal runs; once IsDisposed turns true, the MessagePumpThread loop ends.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "SCommNativeCallbackHandlerForm";
        }

        #endregion

        //Private Helper class to transfer data between threads
        private class Transfer {
            /// <summary>
            /// Set by the pump thread only after Form is assigned; CreateCallbackForm polls it and
            /// reads Form once it is true.
            /// </summary>
            public bool Ready = false;
            public SCommNativeCallbackHandlerForm Form;

        }

        /// <summary>
        /// Private, so instances come only from CreateCallbackForm through MessagePumpThread, which
        /// keeps the window on the pumping thread.
        /// </summary>
        private SCommNativeCallbackHandlerForm() {
            InitializeComponent();

        }

        /// <summary>
        /// Backing fields for the events below; WndProc invokes them directly, and null means no
        /// subscriber for that id.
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
        /// Returns the window handle that MessagePumpThread created with CreateHandle on the pump
        /// thread.
        /// </summary>
        public IntPtr CallbackWnd {
            get { return Handle; }
        }
        #endregion

        protected override void WndProc(ref Message m) {
            bool bHandled = false;
            if (m.Msg == WM_COPYDATA) {
                COPYDATASTRUCT copyData = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
                bool isCallback = (long)copyData.dwData == (int)CallbackCode.DRV_CALLBACK;
                // Only driver callbacks with a non-null buffer holding at least the 12-byte header
                // are decoded; anything else is left to the base Form.
                if (isCallback && copyData.lpData != IntPtr.Zero && copyData.cbData >= Marshal.SizeOf(typeof(PCALLBACKSTRUCT))) {
                    PCALLBACKSTRUCT data = (PCALLBACKSTRUCT)Marshal.PtrToStructure(copyData.lpData, typeof(PCALLBACKSTRUCT));
                    // Text length is bounded by both the declared m_Size and the bytes actually
                    // sent. Example: m_Size 20 with cbData 16 gives min 16 minus 12 = 4 text
                    // bytes; m_Size 12 gives 0, and the text stays empty.
                    int extraSize = Math.Min(data.m_Size, copyData.cbData) - Marshal.SizeOf(typeof(PCALLBACKSTRUCT));
                    string text = "";
                    if (extraSize > 0) {
                        IntPtr extraptr = copyData.lpData + Marshal.SizeOf(typeof(PCALLBACKSTRUCT));
                        byte[] extraBytes = new byte[extraSize];
                        Marshal.Copy(extraptr, extraBytes, 0, extraSize);
                        // Decodes as ASCII and removes every trailing NUL character, however many
                        // there are.
                        text = Encoding.ASCII.GetString(extraBytes).TrimEnd('\0');

                    }
                    // Stays 0 when no handler is subscribed for the id; for a multicast delegate,
                    // Invoke returns the last handler's result.
                    int ret = 0;
                    switch (data.m_ID) {
                        case ComCallbackCode.PCD_CALLBACK_OPEN:
                            if (mOnCallbackOpen != null) {
                                ret = mOnCallbackOpen.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_TEXT:
                            if (mOnCallbackText != null) {
                                ret = mOnCallbackText.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_PROGRESS:
                            if (mOnCallbackProgress != null) {
                                ret = mOnCallbackProgress.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ASKCANCEL:
                            if (mOnCallbackAskCancel != null) {
                                ret = mOnCallbackAskCancel.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_CLOSE:
                            if (mOnCallbackClose != null) {
                                ret = mOnCallbackClose.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_ENABLESTOP:
                            if (mOnCallbackEnableStop != null) {
                                ret = mOnCallbackEnableStop.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOK:
                            if (mOnCallbackMsgOk != null) {
                                ret = mOnCallbackMsgOk.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGOKCANCEL:
                            if (mOnCallbackMsgOkCancel != null) {
                                ret = mOnCallbackMsgOkCancel.Invoke(data.m_Data, text);
                            }
                            break;
                        case ComCallbackCode.PCD_CALLBACK_MSGBUTTON:
                            if (mOnCallbackMsgButton != null) {
                                ret = mOnCallbackMsgButton.Invoke(data.m_Data, text);
                            }
                            break;
                        default:
                            if (mOnUnknownCallback != null) {
                                ret = mOnUnknownCallback.Invoke((int)data.m_ID, data.m_Data, text);
                            }
                            break;
                    }

                    bHandled = true;
                    // The handler result becomes the message result, which the sender of
                    // WM_COPYDATA receives as the SendMessage return value.
                    m.Result = (IntPtr)ret;

                }

            }
            if (!bHandled) {
                base.WndProc(ref m);
            }
        }

        public static SCommNativeCallbackHandlerForm CreateCallbackForm() {
            // The new thread creates the form, so the window and its message processing belong to
            // that thread rather than the caller's.
            Thread t = new Thread(new ParameterizedThreadStart(MessagePumpThread));
            Transfer transfer = new Transfer();
            t.Start(transfer);
            // Waits in 1 ms sleeps until the pump thread has created the window handle and
            // published the form.
            while (!transfer.Ready) {
                Thread.Sleep(1);
            }
            return transfer.Form;
        }


        private static void MessagePumpThread(object obj) {
            Transfer transfer = obj as Transfer;
            SCommNativeCallbackHandlerForm form = new SCommNativeCallbackHandlerForm();
            // Creates the window without showing it, so the handle exists before the form is
            // handed back.
            form.CreateHandle();
            transfer.Form = form;
            transfer.Ready = true;
            // Processes queued messages, including WM_COPYDATA callbacks, every 5 ms until the
            // form is disposed, after which the thread ends.
            do {
                Application.DoEvents();
                Thread.Sleep(5);
            } while (!form.IsDisposed);
        }
    }
}
