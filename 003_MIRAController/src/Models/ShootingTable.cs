/*
 * Table layout with row and column counts and the rows, each row holding a unit address, a channel
 * id and its cells.
 */
using System.Linq;
using System.Xml.Serialization;

namespace MIRAController.Models
{
    public struct ShootingTable
    {
        public uint NumberOfRows { get; set; }
        public uint NumberOfColumns { get; set; }
        public ShootingtableRow[] Rows { get; set; }
    }

    public struct ShootingtableRow
    {
        public uint UnitIp { get; set; }
        public uint ChannelId { get; set; }
        public uint[] Cells { get; set; }
        /// <summary>
        /// Builds a new flat array with UnitIp and ChannelId first, e.g. cells {5, 6} give {UnitIp,
        /// ChannelId, 5, 6}; Concat throws ArgumentNullException if Cells is null.
        /// </summary>
        public uint[] GetRow()
        {
            return new uint[] { UnitIp, ChannelId }.Concat(Cells).ToArray();
        }
    }
}
