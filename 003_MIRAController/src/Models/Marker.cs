/*
 * Marker model with a comment, color, selection flag and key text; the constructor formats Key as
 * "Key " followed by the value _keyNr holds at that moment.
 */
namespace MIRAController.Models
{
    public class Marker
    {
        public int _keyNr { get; set; }
        public string Comment { get; set; }
        public string Color { get; set; }
        public bool Selected { get; set; }
        public string Key { get; set; }

        public Marker()
        {
            Key = string.Format("Key {0}", _keyNr);
        }
    }
}
