/*
 * Error codes as ints: 0 means no error, negative values name socket, initialisation and argument
 * errors, and positive values other errors.
 */
namespace MIRAController.ViewModels.Utils
{
    public enum ErrorCodes
    {
        StatusError = 2,
        GeneralError = 1,
        ErrorMeaSamples = 0x00001000,
        ErrorDataReadTimeout = 0x00002200,
        NoError = 0,
        ErrorSocket = -1,
        ErrorInitMiracom = -2,
        ErrorInitMiracomRunning = -3,
        ErrorInvalidArg = -7,
    }
}
