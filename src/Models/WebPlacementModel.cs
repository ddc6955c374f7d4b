/*
 * Carries a DDI, its name and a flag for opening a card.
 */
namespace Brimero.Models
{
    public class WebPlacementModel
    {
        public string DDI { get; set; }

        public string DDIName { get; set; }

        public bool NeedStateOpenCard { get; set; }
    }
}
