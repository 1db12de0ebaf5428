/*
 * A pair of X and Y offsets; MiraUnit reads them as meters when shifting a position.
 */
namespace MIRAController.Models
{
    public class Geometry
    {
        public float XOffset { get; set; }

        public float YOffset { get; set; }

        public Geometry(float xOffset, float yOffset)
        {
            XOffset = xOffset;
            YOffset = yOffset;
        }
    }
}
