/*
 * Callback signature taking a website name and a boolean start flag.
 */
namespace reconfigurator
{
    public delegate void ZalnotorWebsiteStateChangedDelegate(string name, bool start);
}
