/*
 * Helper of the hub plug-in's code base that the overlay uses for the labels on the circle.
 */
using System;
using System.Linq;

namespace rF2_SharedMemPlug2SignalR
{
    public static class Utilitys
    {
        /// <summary>
        /// First three letters of the last word of the name in upper case, e.g. "Max Mustermann"
        /// gives "MUS"; a shorter word is used whole, an empty or missing name gives "".
        /// </summary>
        public static string GetDrvierThreeCharName(string driverName)
        {
            string lastName = (driverName ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            return lastName.Substring(0, Math.Min(3, lastName.Length)).ToUpper();
        }
    }
}
