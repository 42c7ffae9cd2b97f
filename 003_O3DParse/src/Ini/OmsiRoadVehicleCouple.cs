namespace O3DParse.Ini
{
    /* couple_back
	*/ [OmsiIniCommand("couple_back")]
    public class CoupleBackCommand : OmsiRoadVehicle
    {
        /// <summary>
        /// File argument of the command. reverse stays raw text, defaulting to "false".
        /// </summary>
        [OmsiIniCommandFile] public string path = "";
        public string reverse = "false"; //somehow the reverse parameter is a boolean here and not an int
    }


    /* couple_front
	*/ [OmsiIniCommand("couple_front")]
    public class CoupleFrontCommand : OmsiRoadVehicle
    {
        [OmsiIniCommandFile] public string path = "";
        public string reverse = "false"; //somehow the reverse parameter is a boolean here and not an int
    }

}
