/*
 * Exposes an instrument add-in as a weather station, passing weather reads and writes to the
 * parent set by SetParent and sending changed conditions back to the host through the one handler
 * stored by RegisterWeatherEventHandler.
 */
using GARSALIA.Logging;
using GARSALIA.Instruments.AddInView;

namespace GARSALIA.Instruments.LeicaAT500AddIn
{
    class LeicaAT500WeatherStation : WeatherStationAddInView
    {
        private WeatherHostEventHandlers _hostWeatherEventHandlers;

        private LeicaAT500AddIn parent;
        /// <summary>
        /// Must be called before reading or setting weather; without a parent, ReadAndUpdateWeather
        /// returns false.
        /// </summary>
        public void SetParent(LeicaAT500AddIn _parent)
        {
            parent = _parent;
        }

        public override bool Connect()
        {
            return true;
        }

        // Kall opp og send events til host !
        public override bool ReadAndUpdateWeather()
        {
            if (parent == null)
            {
                return false;
            }
            return parent.ReadAndSendWeatherInfo();
        }

        public override bool SetWeather(WeatherStationData weather)
        {
            return parent.SetWeather(weather);
        }

        public override bool CanAcceptSetWeatherCommand()
        {
            return true;
        }

        public override bool SendsWeatherChangedEvents()
        {
            return true;
        }

        /// <summary>
        /// Only one handler is kept, so a later registration replaces the earlier one.
        /// </summary>
        public override void RegisterWeatherEventHandler(WeatherHostEventHandlers handler)
        {
            _hostWeatherEventHandlers = handler;
        }

        /// <summary>
        /// Weather updates that arrive before a handler is registered are dropped without notice.
        /// </summary>
        public void OnWeatherConditionsChanged(WeatherStationData weather)
        {
            if (_hostWeatherEventHandlers == null)
            {
                return;
            }

            _hostWeatherEventHandlers.OnEnvironmentalConditionsChanged(weather);
        }

    }
}
