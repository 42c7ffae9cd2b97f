/*
 * Holds one record as settable properties with no logic: three doubles lat, lon and rotace1, eight
 * string fields, five boolean flags, a double mapapiddelay and a posledni value typed as object,
 * so it accepts any JSON shape.
 */
namespace Ralmeto.MapaPid
{


    public class MapaPidDataType
    {
        public string userHelper__user__username { get; set; }
        public double lat { get; set; }
        public double lon { get; set; }
        public double rotace1 { get; set; }
        public string linkospoj { get; set; }
        public string seznam { get; set; }
        public object posledni { get; set; }
        public string pristi { get; set; }
        public string typ { get; set; }
        public string dopravce { get; set; }
        public string vuzobeh { get; set; }
        public bool nizkopodlazni { get; set; }
        public bool kartou { get; set; }
        public bool klimatizovano { get; set; }
        public bool eco { get; set; }
        public bool usb { get; set; }
        public double mapapiddelay { get; set; }
        public string casy { get; set; }
    }

}
