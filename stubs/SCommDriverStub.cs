// Stand-in for the native communication driver, a device-side program that is not on this machine.
// Like the driver, it sends DRV_CALLBACK WM_COPYDATA messages to a callback window the way SendMessage
// does: on the window's own thread, waiting for the result.
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;


namespace ElveRo.CALLAREL.SCommNative.Stubs {
    public static class SCommDriverStub {

        public const int WM_COPYDATA = 0x4A;
        public const int DRV_CALLBACK = 102;

        private const int HeadSize = 12;

        /// <summary>
        /// Sends a callback: lParam points at a COPYDATASTRUCT (dwData = drvCode, cbData, lpData), lpData at the
        /// record size, id, data and the text's ASCII bytes ending in a NUL. Returns the message result.
        /// </summary>
        public static int Send(IntPtr wnd, int drvCode, int id, int data, string text) {
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\0");
            IntPtr copyData = Marshal.AllocHGlobal(3 * IntPtr.Size);
            IntPtr record = Marshal.AllocHGlobal(HeadSize + bytes.Length);
            try {
                Marshal.WriteInt32(record, 0, HeadSize + bytes.Length);
                Marshal.WriteInt32(record, 4, id);
                Marshal.WriteInt32(record, 8, data);
                Marshal.Copy(bytes, 0, record + HeadSize, bytes.Length);
                Marshal.WriteIntPtr(copyData, 0, new IntPtr(drvCode));
                Marshal.WriteInt32(copyData, IntPtr.Size, HeadSize + bytes.Length);
                Marshal.WriteIntPtr(copyData, 2 * IntPtr.Size, record);

                Control target = Control.FromHandle(wnd);
                Message m = Message.Create(wnd, WM_COPYDATA, IntPtr.Zero, copyData);
                target.Invoke(new MethodInvoker(delegate { target.WindowTarget.OnMessage(ref m); }));
                return m.Result.ToInt32();
            }
            finally {
                Marshal.FreeHGlobal(record);
                Marshal.FreeHGlobal(copyData);
            }
        }
    }
}
