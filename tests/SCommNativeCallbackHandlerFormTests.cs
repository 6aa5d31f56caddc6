/*
 * Checks SCommNativeCallbackHandlerForm when the driver calls from another thread. The subscriber
 * runs on the form's own thread and its return value comes back as the message result. An unnamed
 * code reaches OnUnknownCallback, and a message whose dwData is not DRV_CALLBACK raises nothing.
 * Each test makes a form and disposes it in finally.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ElveRo.CALLAREL.SCommNative;
using ElveRo.CALLAREL.SCommNative.Stubs;
using Xunit;


namespace ElveRo.CALLAREL.SCommNative.Tests {
    public class SCommNativeCallbackHandlerFormTests {

        /// <summary>
        /// Join(5000) turns a message that is never handled into a failed assertion instead of a
        /// hang, and IsBackground keeps a stuck driver thread from holding the process open. The
        /// thread is handed out so callers can compare it with the thread that ran the subscriber.
        /// </summary>
        private static int SendFromDriverThread(SCommNativeCallbackHandlerForm form, int drvCode, int id, int data, string text, out Thread driver) {
            IntPtr wnd = form.CallbackWnd;
            int result = -1;
            driver = new Thread(delegate () { result = SCommDriverStub.Send(wnd, drvCode, id, data, text); });
            driver.IsBackground = true;
            driver.Start();
            Assert.True(driver.Join(5000), "the driver's message was not handled");
            return result;
        }

        /// <summary>
        /// Dispose runs on the form's thread, the one that owns its window.
        /// </summary>
        private static void Close(SCommNativeCallbackHandlerForm form) {
            form.Invoke(new MethodInvoker(form.Dispose));
        }

        [Fact]
        public void CallbackFromDriverThreadRunsOnPumpThreadAndAnswers() {
            SCommNativeCallbackHandlerForm form = SCommNativeCallbackHandlerForm.CreateCallbackForm();
            try {
                Thread handlerThread = null;
                string got = null;
                form.OnCallbackAskCancel += delegate (int data, string text) {
                    handlerThread = Thread.CurrentThread;
                    got = data + ":" + text;
                    return 7;
                };
                Thread driver;
                Assert.Equal(7, SendFromDriverThread(form, SCommDriverStub.DRV_CALLBACK, 3, 42, "Cancel?", out driver));
                Assert.Equal("42:Cancel?", got);
                Assert.NotNull(handlerThread);
                // The handler thread is neither the test thread nor the driver thread, so the
                // subscriber ran on the form's own thread.
                Assert.NotSame(Thread.CurrentThread, handlerThread);
                Assert.NotSame(driver, handlerThread);
            }
            finally {
                Close(form);
            }
        }

        [Fact]
        public void UnnamedCodeAnswersThroughUnknownCallbackAndOtherDataRaisesNothing() {
            SCommNativeCallbackHandlerForm form = SCommNativeCallbackHandlerForm.CreateCallbackForm();
            try {
                string got = null;
                form.OnCallbackOpen += delegate (int data, string text) {
                    got = "open";
                    return 1;
                };
                form.OnUnknownCallback += delegate (int id, int data, string text) {
                    got = id + ":" + data + ":" + text;
                    return 9;
                };
                Thread driver;
                // Code 10 has no named event, so the unknown subscriber's 9 becomes the result.
                // The open subscriber is there to show code 10 is not routed to it.
                Assert.Equal(9, SendFromDriverThread(form, SCommDriverStub.DRV_CALLBACK, 10, 3, "progress text", out driver));
                Assert.Equal("10:3:progress text", got);
                got = null;
                // dwData 103 is not DRV_CALLBACK, so neither subscriber runs and got stays null.
                SendFromDriverThread(form, SCommDriverStub.DRV_CALLBACK + 1, 0, 1, "COM1", out driver);
                Assert.Null(got);
            }
            finally {
                Close(form);
            }
        }
    }
}
