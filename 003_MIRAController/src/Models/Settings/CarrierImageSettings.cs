/*
 * Holds how a carrier image is loaded and scaled and where a GPS point sits on it, read from YAML
 * under spaced upper-case keys. File name, pixels per meter and scale fall back to built-in
 * defaults when unset or zero, so a file missing those keys still yields usable values.
 */
namespace MIRAController.Models.Settings
{
    using YamlDotNet.Serialization;

    public class CarrierImageSettings
    {
        private float _scale = CarrierImageSettings.DEFAULT_SCALE;
        private int _pixelsPerMeter = CarrierImageSettings.DEFAULT_PIXELS_PER_METER;
        /// <summary>
        /// GPS offset from the image centre, in pixels; both start at a non-zero position that
        /// applies until YAML supplies another.
        /// </summary>
        private int _gpsPosFromCenterX = 810;
        private int _gpsPosFromCenterY = -225;      // in pixels
        private string _fileName;

        /// <summary>
        /// Both direction enums use +1 and -1 with no zero member; the fields below start as LEFT
        /// and DOWN.
        /// </summary>
        public enum GpsXDirections
        {
            RIGHT = 1,

            LEFT = -1
        };

        public enum GpsYDirections
        {
            UP = 1,

            DOWN = -1
        };

        public const string DEFAULT_CARRIER_IMAGE_FILENAME = "carrier_image_default.png";

        public double ImageDpiX = 96.0F;

        public double ImageDpiY = 96.0F;

        public double ImageBoundX = 300.0F;

        public double ImageBoundY = 150.0F;

        private const int DEFAULT_PIXELS_PER_METER = 1017;

        private const float DEFAULT_SCALE = 0.15F;
        
        private GpsXDirections _gpsXDirection = GpsXDirections.LEFT;

        private GpsYDirections _gpsYDirection = GpsYDirections.DOWN;

        [YamlMember(Alias = "GPS X DIR")]
        public GpsXDirections GpsXDirection
        {
            get { return _gpsXDirection; }
            set { _gpsXDirection = value; }
        }

        [YamlMember(Alias = "GPS Y DIR")]
        public GpsYDirections GpsYDirection
        {
            get { return _gpsYDirection; }
            set { _gpsYDirection = value; }
        }

        [YamlMember(Alias = "FILE NAME")]
        public string FileName
        {
            get
            {
                // A null name, including an explicit null from YAML, reads back as the default
                // image file name, so this getter never returns null.
                if (this._fileName == null)
                {
                    return CarrierImageSettings.DEFAULT_CARRIER_IMAGE_FILENAME;
                }
                return this._fileName;
            }
            set
            {
                _fileName = value;
            }
        }

        [YamlMember(Alias = "PIXELS PER METER")]
        public int PixelsPerMeter
        {
            get
            {
                // Zero counts as unset: assigning 0 stores it, but reads return 1017, so a zero
                // factor never reaches callers.
                if (this._pixelsPerMeter == 0)
                {
                    return CarrierImageSettings.DEFAULT_PIXELS_PER_METER;
                }
                return this._pixelsPerMeter;
            }
            set
            {
                _pixelsPerMeter = value;
            }
        }

        [YamlMember(Alias = "GPS POS FROM CENTER X")]
        public int GPSPosFromCenterX
        {
            get { return _gpsPosFromCenterX; }
            set
            { _gpsPosFromCenterX = value; }
        }

        [YamlMember(Alias = "GPS POS FROM CENTER Y")]
        public int GPSPosFromCenterY
        {
            get { return _gpsPosFromCenterY; }
            set
            {
                _gpsPosFromCenterY = value;
            }
        }

        [YamlMember(Alias = "SCALE")]
        public float Scale
        {
            get 
            {    
                // Same rule as pixels per meter: a stored 0 reads as 0.15, while negative values
                // pass through unchanged.
                if (this._scale == 0)
                {
                    return CarrierImageSettings.DEFAULT_SCALE;
                }
                return this._scale;
            }
            set { _scale = value; }
        }
    }
}
