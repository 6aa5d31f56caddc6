/*
 * Drives two callback handlers through SCommDriverStub.Send and prints each callback they raise.
 * The same printers go first to a SCommNativeCallbackHandler that is fed from this thread. They
 * then go to a form from CreateCallbackForm, which a separate driver thread feeds; Main joins that
 * thread and then disposes the form on the form's own thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ElveRo.CALLAREL.SCommNative;
using ElveRo.CALLAREL.SCommNative.Stubs;
using ElveRo.CALLAREL.SCommUtil.Interfaces;


namespace Example {
    /// <summary>
    /// Hands each handler's CallbackWnd to the driver stand-in and prints the callbacks it sends.
    /// </summary>
    public static class Program {

        /// <summary>
        /// Each call builds a new delegate that captures name and answers 0 to the driver.
        /// </summary>
        private static DCallbackNotification Print(string name) {
            return delegate (int data, string text) {
                Console.WriteLine("  {0}: data {1}, text \"{2}\"", name, data, text);
                return 0;
            };
        }

        private static void Subscribe(ISCommCallbackHandler handler) {
            handler.OnCallbackOpen += Print("open");
            handler.OnCallbackProgress += Print("progress");
            handler.OnCallbackAskCancel += delegate (int data, string text) {
                Console.WriteLine("  ask-cancel: data {0}, text \"{1}\", answering 1", data, text);
                return 1;
            };
            handler.OnCallbackClose += Print("close");
            handler.OnCallbackMsgOk += Print("message box");
            handler.OnUnknownCallback += delegate (int id, int data, string text) {
                Console.WriteLine("  unknown code {0}: data {1}, text \"{2}\"", id, data, text);
                return 0;
            };
        }

        private static void Run(IntPtr wnd) {
            // The id argument selects the event: 0 open, 2 progress, 3 ask-cancel, 6 message box,
            // 4 close, while 9 has no named event and reaches OnUnknownCallback.
            SCommDriverStub.Send(wnd, SCommDriverStub.DRV_CALLBACK, 0, 1, "COM1");
            SCommDriverStub.Send(wnd, SCommDriverStub.DRV_CALLBACK, 2, 50, "Loading program");
            Console.WriteLine("  driver got answer {0} to ask-cancel",
                SCommDriverStub.Send(wnd, SCommDriverStub.DRV_CALLBACK, 3, 0, "Cancel the transfer?"));
            SCommDriverStub.Send(wnd, SCommDriverStub.DRV_CALLBACK, 6, 0, "Transfer done");
            SCommDriverStub.Send(wnd, SCommDriverStub.DRV_CALLBACK, 9, 4, "Overwrite?");
            SCommDriverStub.Send(wnd, SCommDriverStub.DRV_CALLBACK, 4, 0, "COM1");
        }

        public static int Main() {
            Console.WriteLine("SCommNativeCallbackHandler:");
            using (SCommNativeCallbackHandler control = new SCommNativeCallbackHandler()) {
                Subscribe(control);
                // Send's Invoke returns only after the subscriber has run, so the printed lines
                // follow Run's order.
                Run(control.CallbackWnd);
            }

            Console.WriteLine("SCommNativeCallbackHandlerForm:");
            SCommNativeCallbackHandlerForm form = SCommNativeCallbackHandlerForm.CreateCallbackForm();
            Subscribe(form);
            IntPtr wnd = form.CallbackWnd;
            // Only the handle value crosses to the driver thread, which waits inside each Send
            // until the form's thread has run the subscriber.
            Thread driver = new Thread(delegate () { Run(wnd); });
            driver.Start();
            driver.Join();
            // Windows Forms controls must be disposed on the thread that owns their window, so
            // Dispose is marshalled there.
            form.Invoke(new MethodInvoker(form.Dispose));
            return 0;
        }
    }
}
