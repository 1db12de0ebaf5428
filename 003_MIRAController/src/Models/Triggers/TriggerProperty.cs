/*
 * Holds trigger source, value, mode and direction, read from YAML. Each getter maps the zero value
 * to a default, so an unset or zero field reads as Timer source, value 100, Unidirectional mode
 * and Forward direction, and serializing writes those defaults out explicitly.
 */
namespace MIRAController.Models.Triggers
{
    using YamlDotNet.Serialization;

    public class TriggerProperty
    {
        #region Nested classes

        public enum TSource
        {
            NotSet = 0,

            Command = 1,

            Timer = 2,

            Wheel = 3
        }

        public enum TMode
        {
            Unidirectional = 1,

            Bidirectional = 2
        }

        public enum TDirection
        {
            Backward = -1,

            Forward = 1,
        }

        #endregion

        TSource _source;

        [YamlMember(Alias = "SOURCE")]
        public TSource Source
        {
            get
            {
                if (this._source == TSource.NotSet)
                {
                    // NotSet is reported as Timer, so callers never see NotSet, and
                    // VirtualChannel.Setup then sets its time flag.
                    return TSource.Timer;
                }
                return this._source;
            }
            set
            {
                this._source = value;
            }
        }

        long _value;

        [YamlMember(Alias = "VALUE")]
        public long Value
        {
            get
            {
                // A stored 0 reads as 100, so Value is never read as zero; negative values pass
                // through.
                if (this._value == 0)
                {
                    return 100;
                }
                return this._value;
            }
            set
            {
                this._value = value;
            }
        }

        TMode _mode;

        [YamlMember(Alias = "MODE")]
        public TMode Mode
        {
            get
            {
                // TMode has no zero member, so the field's default value 0 is the unset case.
                if (this._mode == 0)
                {
                    return TMode.Unidirectional;
                }
                return this._mode;
            }
            set
            {
                this._mode = value;
            }
        }

        TDirection _direction;

        [YamlMember(Alias = "DIRECTION")]
        public TDirection Direction
        {
            get
            {
                if (this._direction == 0)
                {
                    return TDirection.Forward;
                }
                return this._direction;
            }
            set
            {
                this._direction = value;
            }
        }
    }
}
