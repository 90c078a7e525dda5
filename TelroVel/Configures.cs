using System.Collections.ObjectModel;
using ArkCommunicator;

namespace TelroVel.Configures
{
    /// <summary>The saved settings: the search filters edited by SearchOptionControl.</summary>
    public class Profile
    {
        public ObservableCollection<Filter> Filters { get; } = new ObservableCollection<Filter>();
    }

    public class Filter
    {
        public string Name { get; set; }
        public Auction.SearchOption SearchOption { get; set; } = new Auction.SearchOption();
    }
}
