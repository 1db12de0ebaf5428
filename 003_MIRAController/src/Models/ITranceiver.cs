/*
 * Contract for objects exposing a settable ReceiverStatus value.
 */
using NLog;
using Newtonsoft.Json.Linq;
using MIRAController.Models.Enums;

namespace MIRAController.Models
{
    public interface ITranceiver
    {
        ReceiverStatus Status { get; set; }
    }
}
