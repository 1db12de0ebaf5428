/*
 * Keeps a fixed table of carrier presets keyed by carrier type and tracks which preset is
 * currently selected. Lookups go through the read-only dictionary, either by type or by exact
 * display name. The Select methods store their result in a shared static slot, and that slot falls
 * back to the Custom preset while nothing is set. Preset equality looks only at measurement
 * direction and the two GPS offsets, so a hand-entered set of values can be mapped back to a
 * preset type.
 */
using MIRAController.Models.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MIRAController.Services
{
    static public class CarrierService
    {

        /// <summary>
        /// One carrier's settings. The fields are public and mutable, and the preset instances are
        /// handed out directly, so changing a field on a returned solution changes that preset for
        /// every later lookup.
        /// </summary>
        public class CarrierSolution
        {
            public MeasurementDirection measurementDirection;
            public string name = "Undefined";
            public CarrierType type;
            public float GpsXOffset;
            public float GpsYOffset;
            public string descriptionlink;

            /// <summary>
            /// Name, type and link are ignored: two solutions are equal when the direction and both
            /// offsets match exactly as floats. For example, Forward with 0.777 and 0.190 equals
            /// the field-trailer preset whatever its name.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                CarrierSolution other = (CarrierSolution)obj;
                return measurementDirection == other.measurementDirection &&
                       GpsXOffset == other.GpsXOffset &&
                       GpsYOffset == other.GpsYOffset;
            }

            /// <summary>
            /// Hashes the same three fields that Equals compares, so equal solutions hash alike.
            /// unchecked lets the multiply-and-add wrap on overflow instead of throwing.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 23 + measurementDirection.GetHashCode();
                    hash = hash * 23 + GpsXOffset.GetHashCode();
                    hash = hash * 23 + GpsYOffset.GetHashCode();
                    return hash;
                }
            }

        }

        public enum CarrierType
        {
            Custom, FieldTrailer, FrontCarrier, RoadTrailer, Compact
        }

        /// <summary>
        /// Returns the type of the first preset other than Custom that equals the argument; with no
        /// such match, or a null argument, the result is Custom. Example: Reversed with offsets
        /// 0.386 and 0.247 returns Compact.
        /// </summary>
        public static CarrierType GetCarrierTypeIfMatchingSolution(CarrierSolution solutionToMatch)
        {
            foreach (var carrierSolution in CarrierSolutions.Values)
            {
                if (carrierSolution.Equals(solutionToMatch) && !carrierSolution.type.Equals(CarrierType.Custom))
                {
                    return carrierSolution.type;
                }
            }
            return CarrierType.Custom;
        }

        /// <summary>
        /// Built on first request and then returned as the same instance, so every caller shares
        /// one collection.
        /// </summary>
        private static ObservableCollection<string> carrierNameList = null;

        public static ObservableCollection<string> GetCarrierSolutionsAsObservables()
        {
            if (carrierNameList == null)
            {
                carrierNameList = new ObservableCollection<string>(CarrierSolutions.Values.Select(x => x.name));
            }

            return carrierNameList;
        }

        /// <summary>
        /// Each declared CarrierType has exactly one entry, so lookups by type succeed for every
        /// enum member. Only the dictionary is read-only; the solution objects inside it can still
        /// be changed.
        /// </summary>
        static readonly ReadOnlyDictionary<CarrierType, CarrierSolution> CarrierSolutions = new ReadOnlyDictionary<CarrierType, CarrierSolution>(new Dictionary<CarrierType, CarrierSolution>()
        {
                {CarrierType.Custom, new CarrierSolution()
                {
                    measurementDirection = MeasurementDirection.Forward,
                    type = CarrierType.Custom,
                    name = "Custom",
                    GpsXOffset= 0f,
                    GpsYOffset= 0f,
                    descriptionlink = ""
                }},
                {CarrierType.Compact, new CarrierSolution() {
                    measurementDirection = MeasurementDirection.Reversed,
                    type= CarrierType.Compact,
                    name = "MIRA Compact",
                    GpsXOffset=0.386f,
                    GpsYOffset=0.247f,
                    descriptionlink = ""
                } },
                {CarrierType.FieldTrailer, new CarrierSolution() {
                    measurementDirection = MeasurementDirection.Forward,
                    type= CarrierType.FieldTrailer,
                    name = "MIRA HDR Field Trailer",
                    GpsXOffset=0.777f,
                    GpsYOffset=0.190f,
                    descriptionlink = "https://downloads.example/uploads/2023/04/MIRA-HDR-Field-Trailer-User-Guide-May-2023.pdf"
                } },
                {CarrierType.FrontCarrier, new CarrierSolution() {
                    measurementDirection = MeasurementDirection.Forward,
                    type= CarrierType.FrontCarrier,
                    name = "MIRA HDR Front Carrier",
                    GpsXOffset=0.777f,
                    GpsYOffset=0.253f,
                    descriptionlink = "https://downloads.example/uploads/2020/04/MIRA-HDR-User-Manual-210331.pdf"
                } },
                {CarrierType.RoadTrailer, new CarrierSolution() {
                    measurementDirection = MeasurementDirection.Reversed,
                    type= CarrierType.RoadTrailer,
                    name = "MIRA HDR Road Trailer",
                    GpsXOffset=0.777f,
                    GpsYOffset=-0.235f,
                    descriptionlink = "https://downloads.example/uploads/2020/04/MIRA-HDR-User-Manual-210331.pdf"
                } }
        });

        /// <summary>
        /// Null means no explicit selection, and the SelectedCarrier getter then reports the Custom
        /// preset.
        /// </summary>
        private static CarrierSolution _selectedCarrier = null;

        /// <summary>
        /// Only a value outside the declared enum members, such as a cast integer, reaches the
        /// exception.
        /// </summary>
        public static CarrierSolution GetSolution(this CarrierType carrier)
        {
            if (CarrierSolutions.TryGetValue(carrier, out CarrierSolution solution))
            {
                return solution;
            }
            else
            {
                throw new ArgumentException("Invalid carrier type");
            }
        }

        /// <summary>
        /// The name match is exact and case-sensitive. An unknown or null name throws here, whereas
        /// SelectCarrier(string) falls back to Custom.
        /// </summary>
        public static CarrierSolution GetSolution(string carrierName)
        {
            var foundObject = CarrierSolutions.Values.Where(obj => obj.name.Equals(carrierName)).FirstOrDefault();

            if (foundObject == null)
            {
                throw new ArgumentException("No carrier found with name: " + carrierName);
            }
            else
            {
                return foundObject;
            }
        }

        /// <summary>
        /// An unknown name selects the Custom preset instead of throwing.
        /// </summary>
        public static CarrierSolution SelectCarrier(this string name)
        {
            SelectedCarrier = CarrierSolutions.Values.FirstOrDefault(obj => obj.name.Equals(name)) ?? CarrierSolutions[CarrierType.Custom];
            return SelectedCarrier;
        }

        public static CarrierSolution SelectCarrier(this CarrierType carrier)
        {
            SelectedCarrier = CarrierSolutions.Values.First(obj => obj.type.Equals(carrier));
            return SelectedCarrier;
        }

        /// <summary>
        /// Assigning null is allowed and makes the getter report the Custom preset again.
        /// </summary>
        public static CarrierSolution SelectedCarrier
        {
            get
            {
                return _selectedCarrier ?? CarrierSolutions[CarrierType.Custom];
            }
            set
            {
                _selectedCarrier = value;
            }
        }
    }
}
