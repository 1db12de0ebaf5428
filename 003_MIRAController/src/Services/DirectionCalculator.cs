using System;
using GalaSoft.MvvmLight.Ioc;
using MIRAController.Models.Settings;

namespace MIRAController.Services
{
    internal class DirectionCalculator
    {
        /// <summary>
        /// Resolved once, the first time the class is used, so IRdSettings must be registered with
        /// SimpleIoc before then or the type fails to initialise. The instance is kept afterwards,
        /// and the no-argument overloads read this cached object, not a fresh lookup.
        /// </summary>
        private static ProjectSettings _projectSettings = SimpleIoc.Default.GetInstance<IRdSettings>().ProjectSettings;

        /// <summary>
        ///     A measurement interval is defined by as the distance between the measured position and 
        ///     the RD40000s Positioning point.
        ///     
        ///     If the measuring direction is the same as the driving direction the measured distance will 
        ///     accumulate when driving forward and decrease when driving in reverse.
        ///     
        ///     If the measuring direction is opposite the driving direction the measured distance will 
        ///     accumulate when driving in reverse and decrese when driving forward.
        ///     
        ///     The purpose of this direction factor is to ensure that the measured distance is 
        ///     always accumulates independent of that a survey is carried out in the measasured direction
        ///     or opposite direction. 
        ///     
        ///     This direction factor is used when computing the KM when driving forward e.g. each time 
        ///     we update our location data in our database during a survey.
        /// </summary>
        /// <returns>Boolean which indicates whether the traveling direction is forward or backwards </returns>
        public static bool IsTxMovingForward(ProjectSettings projectSetting)
        {
            // True exactly when the direction factor is 1. Forward measuring with Tx behind gives
            // -1, so false.
            return GetTxTravelDirection(projectSetting) == 1;
        }        
        /// <summary>
        ///     A measurement interval is defined by as the distance between the measured position and 
        ///     the RD40000s Positioning point.
        ///     
        ///     If the measuring direction is the same as the driving direction the measured distance will 
        ///     accumulate when driving forward and decrease when driving in reverse.
        ///     
        ///     If the measuring direction is opposite the driving direction the measured distance will 
        ///     accumulate when driving in reverse and decrese when driving forward.
        ///     
        ///     The purpose of this direction factor is to ensure that the measured distance is 
        ///     always accumulates independent of that a survey is carried out in the measasured direction
        ///     or opposite direction. 
        ///     
        ///     This direction factor is used when computing the KM when driving forward e.g. each time 
        ///     we update our location data in our database during a survey.
        /// </summary>
        /// <returns>Boolean which indicates whether the traveling direction is forward or backwards </returns>
        public static bool IsTxMovingForward()
        {
            // Uses the settings cached at first use of the class.
            return GetTxTravelDirection() == 1;
        }                
        /// <summary>
        ///     A measurement interval is defined by as the distance between the measured position and 
        ///     the RD40000s Positioning point.
        ///     
        ///     If the measuring direction is the same as the driving direction the measured distance will 
        ///     accumulate when driving forward and decrease when driving in reverse.
        ///     
        ///     If the measuring direction is opposite the driving direction the measured distance will 
        ///     accumulate when driving in reverse and decrese when driving forward.
        ///     
        ///     The purpose of this direction factor is to ensure that the measured distance is 
        ///     always accumulates independent of that a survey is carried out in the measasured direction
        ///     or opposite direction. 
        ///     
        ///     This direction factor is used when computing the KM when driving forward e.g. each time 
        ///     we update our location data in our database during a survey.
        /// </summary>
        /// <returns>Boolean which indicates whether the traveling direction is forward or backwards </returns>
        public static bool IsTxMovingForward(Models.Enums.MeasurementDirection measurementDirection, ProjectSettings projectSetting)
        {
            // Lets a caller test a measurement direction that differs from the stored one, such as
            // a setup not yet saved.
            return GetTxTravelDirection(measurementDirection, projectSetting) == 1;
        }        
        /// <summary>
        ///     A measurement interval is defined by as the distance between the measured position and 
        ///     the RD40000s Positioning point.
        ///     
        ///     If the measuring direction is the same as the driving direction the measured distance will 
        ///     accumulate when driving forward and decrease when driving in reverse.
        ///     
        ///     If the measuring direction is opposite the driving direction the measured distance will 
        ///     accumulate when driving in reverse and decrese when driving forward.
        ///     
        ///     The purpose of this direction factor is to ensure that the measured distance is 
        ///     always accumulates independent of that a survey is carried out in the measasured direction
        ///     or opposite direction. 
        ///     
        ///     This direction factor is used when computing the KM when driving forward e.g. each time 
        ///     we update our location data in our database during a survey.
        /// </summary>
        /// <returns>Integer which indicates whether the traveling direction is forward or backwards </returns>
        public static int GetTxTravelDirection()
        {
            // Refetches only when the cached settings are null; an existing instance is never
            // replaced.
            ReloadProjectSettings();
            return GetTxTravelDirection(_projectSettings);
        }
        /// <summary>
        ///     A measurement interval is defined by as the distance between the measured position and 
        ///     the RD40000s Positioning point.
        ///     
        ///     If the measuring direction is the same as the driving direction the measured distance will 
        ///     accumulate when driving forward and decrease when driving in reverse.
        ///     
        ///     If the measuring direction is opposite the driving direction the measured distance will 
        ///     accumulate when driving in reverse and decrese when driving forward.
        ///     
        ///     The purpose of this direction factor is to ensure that the measured distance is 
        ///     always accumulates independent of that a survey is carried out in the measasured direction
        ///     or opposite direction. 
        ///     
        ///     This direction factor is used when computing the KM when driving forward e.g. each time 
        ///     we update our location data in our database during a survey.
        /// </summary>
        /// <returns>Integer which indicates whether the traveling direction is forward or backwards </returns>
        public static int GetTxTravelDirection(ProjectSettings projectSetting)
        {
            // Direction comes from the same settings object as the Tx position.
            return GetTxTravelDirection(projectSetting.MeasurementDirection, projectSetting);
        }
        /// <summary>
        ///     A measurement interval is defined by as the distance between the measured position and 
        ///     the RD40000s Positioning point.
        ///     
        ///     If the measuring direction is the same as the driving direction the measured distance will 
        ///     accumulate when driving forward and decrease when driving in reverse.
        ///     
        ///     If the measuring direction is opposite the driving direction the measured distance will 
        ///     accumulate when driving in reverse and decrese when driving forward.
        ///     
        ///     The purpose of this direction factor is to ensure that the measured distance is 
        ///     always accumulates independent of that a survey is carried out in the measasured direction
        ///     or opposite direction. 
        ///     
        ///     This direction factor is used when computing the KM when driving forward e.g. each time 
        ///     we update our location data in our database during a survey.
        /// </summary>
        /// <returns>Integer which indicates whether the traveling direction is forward or backwards </returns>
        public static int GetTxTravelDirection(Models.Enums.MeasurementDirection measurementDirection, ProjectSettings projectSetting)
        {
            // Only Forward gives 1; any other enum value counts as reversed, -1.
            int measurementDirectionSign = measurementDirection == Models.Enums.MeasurementDirection.Forward ? 1 : -1;
            int txPositionSign = projectSetting.TxInFront ? 1 : -1;

            // Product of two signs, so always 1 or -1. Forward with Tx in front gives 1 and
            // Forward with Tx behind gives -1. Reversed with Tx in front gives -1 and Reversed
            // with Tx behind gives 1.
            return measurementDirectionSign * txPositionSign;
        }
        /// <summary>
        /// Sign of the stored measurement direction alone; unlike GetTxTravelDirection, Tx position
        /// is ignored.
        /// </summary>
        public static int GetMeasurementDirection(ProjectSettings projectSetting)
        {
            return projectSetting.MeasurementDirection == Models.Enums.MeasurementDirection.Forward ? 1 : -1;
        }
        public static Models.Enums.MeasurementDirection GetTxTravelMeasurementDirection(Models.Enums.MeasurementDirection measurementDirection, ProjectSettings projectSetting)
        {
            // Maps the sign back to the enum: 1 is Forward and -1 is Reversed.
            return GetTxTravelDirection(measurementDirection, projectSetting) == 1 ? Models.Enums.MeasurementDirection.Forward : Models.Enums.MeasurementDirection.Reversed;
        }
        private static void ReloadProjectSettings()
        {
            // This is done in some circumstances not to get the corretc values for example in SetupMLA when the device is 
            // running in reverse and the settings are stored in a the working copy (projectsettings) which is not saved until the setup is loaded
            // which happens the first time we begin to draw. So, this i done to prevent that problem.
            if (_projectSettings == null)
            {
                _projectSettings = SimpleIoc.Default.GetInstance<IRdSettings>().ProjectSettings;
            }
        }
        /// <summary>
        /// Returns true if the Tx antenna is in front of the system compared to the middle of the wheel 
        /// giving the measurement by this offset is added to the threshold measurement and vice versa for when the Tx is behind to the middle of the wheel.
        /// </summary>
        /// <param name="projectSetting"></param>
        /// <returns></returns>
        public static bool IsTxInFront(ProjectSettings projectSetting)
        {
            // Reads the flag from the given settings rather than the cached ones.
            return projectSetting.TxInFront;
        }
        /// <summary>
        /// Returns true if the Tx antenna is in front of the system compared to the middle of the wheel 
        /// giving the measurement by this offset is added to the threshold measurement and vice versa for when the Tx is behind to the middle of the wheel.
        /// </summary>
        /// <returns></returns>
        public static bool IsTxInFront()
        {
            return _projectSettings.TxInFront;
        }
    }
}
