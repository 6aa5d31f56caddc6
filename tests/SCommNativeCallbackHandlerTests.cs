/*
 * Checks how SCommNativeCallbackHandler routes callbacks, each Send returning only after its
 * subscribers ran. Codes 0 to 8 each raise their own named event, 9 and 10 go to
 * OnUnknownCallback, and other dwData values raise nothing. The assembly attribute makes xUnit run
 * all test classes one at a time.
 */
using System;
using System.Collections.Generic;
using ElveRo.CALLAREL.SCommNative;
using ElveRo.CALLAREL.SCommNative.Stubs;
using ElveRo.CALLAREL.SCommUtil.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace ElveRo.CALLAREL.SCommNative.Tests {
    public class SCommNativeCallbackHandlerTests {

        /// <summary>
        /// Logs the code the event was subscribed for, not the one received, so a misrouted
        /// callback shows as a mismatch; code 2 with data 12 logs 2:12:text 2.
        /// </summary>
        private static DCallbackNotification Record(List<string> got, int id) {
            return delegate (int data, string text) {
                got.Add(id + ":" + data + ":" + text);
                return 0;
            };
        }

        [Fact]
        public void EachNamedCodeRaisesItsOwnEvent() {
            List<string> got = new List<string>();
            List<string> sent = new List<string>();
            using (SCommNativeCallbackHandler handler = new SCommNativeCallbackHandler()) {
                handler.OnCallbackOpen += Record(got, 0);
                handler.OnCallbackText += Record(got, 1);
                handler.OnCallbackProgress += Record(got, 2);
                handler.OnCallbackAskCancel += Record(got, 3);
                handler.OnCallbackClose += Record(got, 4);
                handler.OnCallbackEnableStop += Record(got, 5);
                handler.OnCallbackMsgOk += Record(got, 6);
                handler.OnCallbackMsgOkCancel += Record(got, 7);
                handler.OnCallbackMsgButton += Record(got, 8);
                for (int id = 0; id <= 8; id++) {
                    SCommDriverStub.Send(handler.CallbackWnd, SCommDriverStub.DRV_CALLBACK, id, 10 + id, "text " + id);
                    sent.Add(id + ":" + (10 + id) + ":text " + id);
                }
            }
            // The lists are compared in order, so each callback must be raised during its own
            // Send.
            Assert.Equal(sent, got);
        }

        [Fact]
        public void UnnamedCodesReachUnknownCallbackAndOtherMessagesRaiseNothing() {
            List<string> got = new List<string>();
            using (SCommNativeCallbackHandler handler = new SCommNativeCallbackHandler()) {
                handler.OnCallbackOpen += Record(got, 0);
                handler.OnUnknownCallback += delegate (int id, int data, string text) {
                    got.Add(id + ":" + data + ":" + text);
                    return 0;
                };
                SCommDriverStub.Send(handler.CallbackWnd, SCommDriverStub.DRV_CALLBACK, 9, 5, "yes or no");
                // Empty text still sends a 13-byte record, 12 head bytes plus the NUL, and must
                // arrive as an empty string.
                SCommDriverStub.Send(handler.CallbackWnd, SCommDriverStub.DRV_CALLBACK, 10, 6, "");
                // dwData 101 with id 0 would log 0:7:not a callback through the open subscriber if
                // it were routed.
                SCommDriverStub.Send(handler.CallbackWnd, SCommDriverStub.DRV_CALLBACK - 1, 0, 7, "not a callback");
            }
            Assert.Equal(new[] { "9:5:yes or no", "10:6:" }, got);
        }
    }
}
