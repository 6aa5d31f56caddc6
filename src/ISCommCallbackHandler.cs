using System;


namespace ElveRo.CALLAREL.SCommUtil.Interfaces {
    /// <summary>
    /// Called for a driver callback; the returned value is the answer handed back to the driver.
    /// </summary>
    public delegate int DCallbackNotification(int data, string text);

    /// <summary>
    /// Called for a driver callback whose code the handler does not name.
    /// </summary>
    public delegate int DUnknownCallbackNotificaton(int id, int data, string text);

    /// <summary>
    /// Receives the callbacks of the native communication driver, which sends them to <see cref="CallbackWnd"/>.
    /// </summary>
    public interface ISCommCallbackHandler {
        event DCallbackNotification OnCallbackOpen;
        event DCallbackNotification OnCallbackText;
        event DCallbackNotification OnCallbackProgress;
        event DCallbackNotification OnCallbackAskCancel;
        event DCallbackNotification OnCallbackClose;
        event DCallbackNotification OnCallbackEnableStop;
        event DCallbackNotification OnCallbackMsgOk;
        event DCallbackNotification OnCallbackMsgOkCancel;
        event DCallbackNotification OnCallbackMsgButton;
        event DUnknownCallbackNotificaton OnUnknownCallback;

        IntPtr CallbackWnd { get; }
    }
}
