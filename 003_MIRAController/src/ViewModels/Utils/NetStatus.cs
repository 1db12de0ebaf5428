/*
 * Network send results: NetSendOk is 0 by default, NetNoAnswer is 733, and the error values are
 * negative.
 */
namespace MIRAController.ViewModels.Utils
{
    public enum NetStatus
    {
        NetSendOk,
        NetNoAnswer = 733,
        NetErrSend = -1,
        NetArgError = -3,
        NetErrResp = -4,
        NetErrNotCreated = -5,
        NetErrNotConnected = -6
    }
}
