/*
 * Supplies a new SimulationBureauConnection for each device asked for, acting as an
 * InternetConnectionCreator.
 */
using com.calranix.api;

namespace com.calranix.api
{
    class SimulatorInternetConnectionProvider : InternetConnectionCreator
    {
        public InternetConnection GetInternetConnection(Device device)
        {
            return new SimulationBureauConnection(device);
        }
    }
}
