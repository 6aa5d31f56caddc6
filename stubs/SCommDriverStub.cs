// Stand-in for the native communication driver, a device-side program that is not on this machine.
// Like the driver, it sends DRV_CALLBACK WM_COPYDATA messages to a callback window the way SendMessage
// does: on the window's own thread, waiting for the result. The handlers read pointers as 32-bit ints,
// as from a 32-bit driver, so each message is written into a buffer mapped below 2 GB.
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;


namespace ElveRo.CALLAREL.SCommNative.Stubs {
    public static class SCommDriverStub {

        public const int WM_COPYDATA = 0x4A;
        public const int DRV_CALLBACK = 102;

        private const int BufferSize = 0x10000;
        private const int HeadSize = 12;
        private static readonly object mLock = new object();
        private static IntPtr mBuffer = IntPtr.Zero;

        [DllImport("libc")]
        private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        /// <summary>
        /// Sends a callback as the Form reads it: lParam points at a COPYDATASTRUCT (dwData = drvCode, cbData,
        /// lpData), lpData at the record size, id, data and the text's ASCII bytes.
        /// </summary>
        public static int SendToForm(IntPtr wnd, int drvCode, int id, int data, string text) {
            lock (mLock) {
                IntPtr record = WriteRecord(HeadSize, id, data, text);
                Marshal.WriteInt32(mBuffer, 0, drvCode);
                Marshal.WriteInt32(mBuffer, 4, Marshal.ReadInt32(record));
                Marshal.WriteInt32(mBuffer, 8, record.ToInt32());
                return Send(wnd, IntPtr.Zero, mBuffer);
            }
        }

        /// <summary>
        /// Sends a callback as the Control reads it: wParam is drvCode, lParam points at the record size, id,
        /// data and the text's ASCII bytes ending in a NUL.
        /// </summary>
        public static int SendToControl(IntPtr wnd, int drvCode, int id, int data, string text) {
            lock (mLock) {
                return Send(wnd, new IntPtr(drvCode), WriteRecord(0, id, data, text + "\0"));
            }
        }

        private static IntPtr WriteRecord(int offset, int id, int data, string text) {
            if (mBuffer == IntPtr.Zero) {
                // PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, with a low hint address
                IntPtr buffer = mmap(new IntPtr(0x10000000), new UIntPtr(BufferSize), 3, 0x22, -1, IntPtr.Zero);
                if (buffer.ToInt64() <= 0 || buffer.ToInt64() + BufferSize > int.MaxValue) {
                    throw new InvalidOperationException("No buffer could be mapped below 2 GB");
                }
                mBuffer = buffer;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            IntPtr record = mBuffer + offset;
            Marshal.WriteInt32(record, 0, HeadSize + bytes.Length);
            Marshal.WriteInt32(record, 4, id);
            Marshal.WriteInt32(record, 8, data);
            Marshal.Copy(bytes, 0, record + HeadSize, bytes.Length);
            return record;
        }

        private static int Send(IntPtr wnd, IntPtr wParam, IntPtr lParam) {
            Control target = Control.FromHandle(wnd);
            Message m = Message.Create(wnd, WM_COPYDATA, wParam, lParam);
            target.Invoke(new MethodInvoker(delegate { target.WindowTarget.OnMessage(ref m); }));
            return m.Result.ToInt32();
        }
    }
}
