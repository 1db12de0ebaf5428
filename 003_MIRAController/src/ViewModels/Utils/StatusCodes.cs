namespace MIRAController.ViewModels.Utils
{
    /// <summary>
    /// Merges ErrorCodes and NetStatus. Several names share a value (0, -1, -3), so turning a
    /// number back into a name may give either one.
    /// </summary>
    public enum StatusCodes
    {
        NoError, // from ErrorCodes
        ErrorSocket = -1, // from ErrorCodes
        ErrorInitMiracom = -2, // from ErrorCodes
        ErrorInitMiracomRunning = -3, // from ErrorCodes
        ErrorInvalidArg = -7, // from ErrorCodes
        NetSendOk = 0, // from NetStatus
        NetNoAnswer = 733, // from NetStatus
        NetErrSend = -1, // from NetStatus
        NetArgError = -3, // from NetStatus
        NetErrResp = -4, // from NetStatus
        NetErrNotCreated = -5, // from NetStatus
        NetErrNotConnected = -6, // from NetStatus
        StatusError = 10,
        FileReadingError = -10,

    }
}
