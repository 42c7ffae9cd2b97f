using OmsiHook;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Runtime.Versioning;

namespace RalmeTo
{
    /// <summary>
    /// Wraps the single OmsiHook instance created in the constructor and reads game state through
    /// it.
    /// </summary>
    public partial class OmsiHookHandler
    {
        private OmsiHook.OmsiHook omsi;



        public OmsiHookHandler()
        {
            Debug.WriteLine("Nová instance OmsiHookHandler vytvořena.");
            omsi = new OmsiHook.OmsiHook();
            SubscribeOmsiEvents();
        }




        /// <summary>
        /// On any exception this waits briefly and tries again. It returns only once attach
        /// succeeds.
        /// </summary>
        public async Task AttachToOmsi()
        {
            while (true)
            {
                try
                {
                    await omsi.AttachToOMSI(true);
                    return;

                }
                catch (Exception ex)
                {

                    await Task.Delay(1000);
                }
            }

        }
        public async Task Disposeomsi()
        {

            omsi.Dispose();
        }


        public string GetPlayerBusFilename()
        {
            OmsiRoadVehicleInst? playerVehicle = omsi.Globals.PlayerVehicle;

            // Falls back to fixed text when there is no player vehicle.
            return playerVehicle is not null ? playerVehicle.RoadVehicle.FriendlyName! : "No vehicle assigned.";
        }
        /// <summary>
        /// Serializes all timetable RV files to indented JSON and also writes them to the console.
        /// Returns null on any failure.
        /// </summary>
        public string GetTTLogDetailed()
        {
            try
            {
                OmsiRVFile[] RVFiles = omsi.Globals.TimeTableManager.RVFiles;

                // Serialize the data with indentation for readability
                string serializedData = JsonConvert.SerializeObject(RVFiles, Formatting.Indented);






                Console.WriteLine(serializedData);
                return serializedData ?? null;

            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns null when there is no player vehicle or the read throws, so callers must check.
        /// </summary>
        public OmsiRoadVehicleInst GetPlayerVehicleInstance()
        {
            try
            {
                OmsiRoadVehicleInst? playerVehicle = omsi.Globals.PlayerVehicle;
                return playerVehicle ?? null!;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public float? vozx(int tileID)
        {

            // Reads fixed tile 44 and object 432. Nothing here catches a failed lookup.
            OmsiMapKachel tileobjekt = omsi.Globals.Map.Kacheln[44];

            OmsiComplMapObjInst kolejH0045LOko782 = tileobjekt.Objects[432];



            return kolejH0045LOko782.Position.x;
        }
        public float? vozy(int tileID)
        {

            OmsiMapKachel tileobjekt = omsi.Globals.Map.Kacheln[44];
            OmsiComplMapObjInst kolejH0045LOko782 = tileobjekt.Objects[432];





            return kolejH0045LOko782.Position.z;

        }

        /// <summary>
        /// Writes the value into the object's "rychlost" variable, then returns what is read back.
        /// </summary>
        public float? nactiobjekt(int tileID,int objektid,float rychlost)
        {

            try
            {
                
                
                OmsiMapKachel tile = omsi.Globals.Map.Kacheln[tileID];
                OmsiComplMapObjInst objekt = tile.Objects[objektid];
                objekt.SetVariable("rychlost", rychlost);
                var valuey = objekt.GetVariable("rychlost");
                
                if (objekt is not null)
                {


                    tile = null;
                    return valuey;
                  
                }


                return null;
            }
            catch (Exception ex)
            {
                // Shows the tile's object count to help check objektid. If tileID itself is
                // invalid, no count is shown.
                try
                {
                    OmsiMapKachel tile = omsi.Globals.Map.Kacheln[tileID];
                    OmsiComplMapObjInst[] objekty = tile.Objects;

                    int pocet = objekty.Length;

                    MessageBox.Show($"Count: {pocet}");
                }
                catch (Exception)
                {
                }
               


                return null;
            }


        }

        public float? hodiny(int tileID)
        {

            // Each time reader returns one game clock field as a float.
            return Convert.ToSingle(omsi.Globals.Time.Hour);
        }

        public float? den(int tileID)
        {

            return Convert.ToSingle(omsi.Globals.Time.Day);
        }
        public float? mesic(int tileID)
        {

            return Convert.ToSingle(omsi.Globals.Time.Month);
        }
        public float? rok(int tileID)
        {

            return Convert.ToSingle(omsi.Globals.Time.Year);
        }
        public float? minuty(int tileID)
        {

            return Convert.ToSingle(omsi.Globals.Time.Minute);
        }
        public float? sekundy(int tileID)
        {

            return Convert.ToSingle(omsi.Globals.Time.Second);
        }
    }



#if false // Repeat of CustomMessageBox.cs.
    public class CustomMessageBox : Form
    {
        private Label lblMessage;
        private Button btnClose;

        /// <summary>
        /// The box is borderless, so no title bar is drawn and the OK button closes it.
        /// </summary>
        public CustomMessageBox(string title, string message)
        {
            // Nastavení okna
            Text = title;
            Size = new Size(300, 150);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None; // Odebrání výchozího okna
            BackColor = Color.FromArgb(45, 45, 48); // Moderní tmavá barva
            Padding = new Padding(10);
            ShowInTaskbar = false;

            // Tenký rámeček okolo celého okna
            Paint += (s, e) =>
            {
                e.Graphics.DrawRectangle(new Pen(Color.Gray, 2), ClientRectangle);
            };

            // Text zprávy
            lblMessage = new Label
            {
                Text = message,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10, FontStyle.Regular),
                Dock = DockStyle.Top,
                Height = 60,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Tlačítko pro zavření
            btnClose = new Button
            {
                Text = "OK",
                BackColor = Color.FromArgb(70, 130, 180), // Modré tlačítko
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Dock = DockStyle.Bottom,
                Height = 30
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            // Přidání prvků
            Controls.Add(lblMessage);
            // The client area is 150 - 2*10 padding = 130 px high: the label takes 60 at the top,
            // the button 30 at the bottom, and 40 stay empty.
            Controls.Add(btnClose);
        }

        public static void Show(string title, string message)
        {
            // Shown modally. The using disposes the form once it closes.
            using var box = new CustomMessageBox(title, message);
            box.ShowDialog();
        }
    }
#endif
}
