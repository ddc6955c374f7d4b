/*
 * Plain data holder pairing a line's name with a flag saying whether redirection is needed for it.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimero.Models
{
    /// <summary>
    /// Has no parameterless constructor, so a name must always be supplied.
    /// </summary>
    public class WebRedirectLineModel
    {
        /// <summary>
        /// Название линии
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Нужна ли переадресация
        /// </summary>
        public bool NeedRedirect { get; set; }


        /// <summary>
        /// NeedRedirect keeps its default of false here.
        /// </summary>
        public WebRedirectLineModel(string name)
        {
            Name = name;
        }

        public WebRedirectLineModel(string name, bool needRedirect)
        {
            Name = name;
            NeedRedirect = needRedirect;
        }
    }


}
