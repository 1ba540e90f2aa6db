/*
 * Callback signature taking a service name and a boolean start flag.
 */
namespace reconfigurator
{
    public delegate void ServiceStateChangedDelegate(string name, bool start);
}
