/*
 * Contract for a map layer with a name, a type and an active flag.
 */
using MIRAController.Services;

namespace MIRAController.Models
{
    public interface IMapLayer
    {
        string Name { get; set; }
        string Type { get; set; }
        bool Active { get; set; }
    }
}
