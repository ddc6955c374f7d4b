/*
 * Plain data holder for a line's name and number, both settable after construction.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimero.Models
{
    public class WebLineModel
    {
        /// <summary>
        /// Название линии
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Номер линии
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Leaves both properties null until they are set.
        /// </summary>
        public WebLineModel()
        {
        }

        public WebLineModel(string name, string number)
        {
            Name = name;
            Number = number;
        }
        /// <summary>
        /// Number stays null when only a name is given.
        /// </summary>
        public WebLineModel(string name)
        {
            Name = name;
        }
    }


}
