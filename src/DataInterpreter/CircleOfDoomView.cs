/*
 * Shows a form that plots every reported vehicle on a ring by its distance into the lap, with a
 * list box beside it that ranks drivers by place. DrawCircleOfDoom takes one scoring snapshot at a
 * time. It stores the lap length, brings driverInfos in line with the snapshot, refills the list
 * box, restores the earlier selection and asks for a repaint. The Paint handler then draws the
 * ring, every driver tick and label, and for the driver chosen in the list box a centre info block
 * and two pit-delta markers. All drawing shares one layout: the centre comes from
 * CalculateCenterX/CalculateCenterY and the radius is the smaller of the two times
 * CircleDimensionMulti.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json.Linq;
using rFactor2Data = rF2SharedMemory.rFactor2Data;

namespace DataInterpreter
{
    public class CircleOfDoomView : Form
    {
        /// <summary>
        /// The one form handed out by Instance; it is replaced once it has been disposed.
        /// </summary>
        private static CircleOfDoomView _instance;

        /// <summary>
        /// Static, so one table of colours is shared by every form; keys are matched as substrings
        /// of vehicle names, and values are HTML colour strings.
        /// </summary>
        private static Dictionary<string, string> teamColors = new Dictionary<string, string>();

        private System.ComponentModel.IContainer components = null;
        private ListBox driverListBox;
        private HashSet<Color> usedColors;

        /// <summary>
        /// The circle is centred in the strip left of the list box, so it moves when the anchored
        /// list box moves; e.g. list box at x 625 in an 800x450 client gives centre (312, 225) and
        /// radius min(312, 225) * 0.65 = 146.25.
        /// </summary>
        public int CalculateCenterX => driverListBox.Left / 2;  // Circle center X
        public int CalculateCenterY => ClientSize.Height / 2;   // Circle center Y
        #region Instance
        /// <summary>
        /// Creates a new form when none exists or the last one was closed and disposed, so
        /// reopening after a close gives a fresh window; usedColors is set up here, not in the
        /// constructor.
        /// </summary>
        public static CircleOfDoomView Instance
        {
            get
            {
                if (_instance == null || _instance.IsDisposed)
                {
                    _instance = new CircleOfDoomView();
                    _instance.usedColors = new HashSet<Color>();
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Draw state per vehicle: id, colour and names are fixed when the driver is first seen,
        /// while distance, place and best lap are overwritten from every snapshot.
        /// </summary>
        public class DriverInfo
        {
            public int DriverId { get; set; }
            public float CurrentDistance { get; set; }
            public int CurrentPlace { get; set; }
            public Color Color { get; set; }
            public string DriverShortname { get; set; }
            public string DriverFullName { get; set; }
            public float BestLapTime { get; set; }
        }

        /// <summary>
        /// Set only by DrawCircleOfDoom; before its first call driverInfos is empty, so no angle is
        /// divided by it.
        /// </summary>
        float totalLapDistance;
        int driverNameDistanceToCOD;
        Font codFontStandard;
        Font codFontSelected;
        int driverLineWidth;
        /// <summary>
        /// Seconds; the defaults here are replaced by the configured values in the constructor.
        /// </summary>
        public float pitstopDelta = 24;
        public float pitstopDeltaWindow = 2;
        private static float CircleDimensionMulti = 0.65f;
        /// <summary>
        /// -1 means no driver is selected; set by the list box handler and compared against
        /// DriverId while drawing.
        /// </summary>
        int selectedDriverId = -1;
        #region Designer Timedisplays
        /// <summary>
        /// Width in pixels of the grey ring; also sets the length of driver ticks, the top tick and
        /// the info-block radius.
        /// </summary>
        private int CODLineWidth = 20;
        #endregion
        #region Designer Background
        private Boolean CODBackgroundTransparend = false;
        private bool ShowDeltaTimeLabels = false;
        #endregion

        /// <summary>
        /// Re-sorted by place after each snapshot, so drawing order and list box order both follow
        /// the race order.
        /// </summary>
        List<DriverInfo> driverInfos = new List<DriverInfo>();
        /// <summary>
        /// InitializeComponent must run first because the settings code reads and replaces
        /// driverListBox's font; if any setting fails to convert, the rest of the try block,
        /// including the Paint subscription, is skipped and a message box is shown.
        /// </summary>
        private CircleOfDoomView()
        {
            InitializeComponent();
            try
            {
                //Screen DoubleBuffering
                this.DoubleBuffered = true;

                //Read AppConfig
                Program.DatabaseSettings appSettings = Program.LoadConfiguration();
                this.CODLineWidth = Convert.ToInt16(appSettings.CODLineWidth);
                // Invariant culture makes a value like "24.5" parse the same on any system locale.
                this.pitstopDelta = Convert.ToSingle(appSettings.PitstopDeltaTime, CultureInfo.InvariantCulture);
                this.pitstopDeltaWindow = Convert.ToSingle(appSettings.PitstopDeltaTimeWindow, CultureInfo.InvariantCulture);
                this.driverListBox.Font = new Font(driverListBox.Font.FontFamily, Convert.ToInt16(appSettings.DriverListFontSize));
                this.driverNameDistanceToCOD = Convert.ToInt16(appSettings.DriverNameDistanceToCOD);

                int fontSizeOfDriverOnCircle = Convert.ToInt16(appSettings.DriverOnCircleFontSize);
                // Both circle fonts take the family of the list box font that was just replaced,
                // with the configured size.
                this.codFontStandard = new Font(driverListBox.Font.FontFamily, fontSizeOfDriverOnCircle);
                this.codFontSelected = new Font(driverListBox.Font.FontFamily, fontSizeOfDriverOnCircle, FontStyle.Bold);
                this.driverLineWidth = Convert.ToInt16(appSettings.DriverLineWidth);

                this.CODBackgroundTransparend = Convert.ToBoolean(appSettings.BackgroundTransparend);
                this.ShowDeltaTimeLabels = Convert.ToBoolean(appSettings.ShowDeltaTimeInfo);

                //Screen Background
                if (CODBackgroundTransparend)
                {
                    // Lime is the transparency key, so every pixel painted lime, including the
                    // filled centre in DrawCircle, becomes see-through.
                    this.BackColor = Color.Lime;
                    TransparencyKey = Color.Lime;
                }
                else
                {
                    this.BackColor = Color.Black;
                }
                
                //Circle and drivers are drawn on each paint
                this.Paint += CircleOfDoomView_Paint;
            }
            catch 
            {
                MessageBox.Show("Fehler beim lesen der Appsettings");
            }
            
            // Runs whether or not the settings loaded, so team colours are still read after a
            // settings failure.
            ReadTeamColorSchema();
        }
        /// <summary>
        /// Expects a JSON root object with a "TeamColors" object of key to colour string; the
        /// relative path is resolved against the working directory, and entries added before an
        /// error are kept.
        /// </summary>
        void ReadTeamColorSchema() 
        { 
            // Read the JSON file into a string
            try
            {
                string jsonString = File.ReadAllText(@"teamlist.json");

                // Parse the JSON string into a JObject
                JObject jsonObject = JObject.Parse(jsonString);

                // Get the TeamColors list from the JSON object
                JObject teamColorsList = (JObject)jsonObject["TeamColors"];

                // Loop through each item in the TeamColors list
                foreach (var item in teamColorsList)
                {
                    // Save key-values pairs in Dictionary
                    teamColors[item.Key] = (string)item.Value;
                }
            }
            catch 
            {
                MessageBox.Show("Fehler beim lesen der teamlist.json");
            }
        }
        /// <summary>
        /// Called with each scoring message of the overlay connection
        /// </summary>
        public void DrawCircleOfDoom(rFactor2Data.rF2ScoringAdapted vehicleData)
        {

            // Lap length from this snapshot; every angle and delta distance is scaled by it.
            totalLapDistance = (float)vehicleData.mScoringInfoAdapted.mLapDist;

            //Save current Driver Listbox Selecection
            string driverSelection = string.Empty; // Default to empty string
            // The selection is read before the list is cleared; splitting at the first '.' turns
            // "3. Max Muster" into "Max Muster".
            if (driverListBox.SelectedIndex > -1)
            {
                driverSelection = driverListBox.SelectedItem.ToString().Split(new[] { '.' }, 2)[1].Trim();
            }

            //Clear DriverListBox
            driverListBox.Items.Clear();

            // Ids in this snapshot; drivers no longer reported are dropped next.
            var currentDriverIds = vehicleData.mVehiclesAdapted.Select(v => v.mID).ToList();

            //Remove Drivers from Driverlist
            driverInfos.RemoveAll(driver => !currentDriverIds.Contains(driver.DriverId));

            //Fill/Update all Drivers in the Draw Collection
            foreach (var vehicle in vehicleData.mVehiclesAdapted)
            {
                // A vehicle seen for the first time gets its colour and names once; later
                // snapshots only update the dynamic values.
                DriverInfo driver = driverInfos.Find(d => d.DriverId == vehicle.mID);
                if (driver == null)
                {
                    driver = new DriverInfo { DriverId = vehicle.mID
                        , Color = GetTeamColor(vehicle.mVehicleName)
                        , DriverShortname = rF2_SharedMemPlug2SignalR.Utilitys.GetDrvierThreeCharName(vehicle.mDriverName)
                        , DriverFullName = vehicle.mDriverName
                    };
                    driverInfos.Add(driver);
                }
                //Set Dynamic Values
                driver.CurrentDistance = (float)vehicle.mLapDist;
                driver.CurrentPlace = vehicle.mPlace;
                driver.BestLapTime = (float)vehicle.mBestLapTime;
            }

            // OrderBy keeps the previous order for equal places and builds a new list, so no
            // enumeration is in progress over it.
            driverInfos = driverInfos.OrderBy(d => d.CurrentPlace).ToList();

            foreach (var driver in driverInfos)
            {
                // The "place. full name" text is parsed back by FindDriver and ExtractDriverName,
                // so its format must stay in step with them.
                driverListBox.Items.Add($"{driver.CurrentPlace}. {driver.DriverFullName}");
            }

            //Refind driver and set current Index
            if (driverSelection != null && !driverSelection.Equals(string.Empty) && driverListBox.Items.Count > 0)
            {
                // Setting SelectedIndex inside FindDriver raises SelectedIndexChanged, which
                // updates selectedDriverId for the new row.
                FindDriver(driverSelection);
            }
            // Only queues a repaint; drawing happens in CircleOfDoomView_Paint with the updated
            // driverInfos.
            Invalidate();
            Program.CleanRAM();
        }
        /// <summary>
        /// Compares the text after the first '.' case-insensitively and selects the first matching
        /// row; if none matches, the list stays without a selection and a console message is
        /// written.
        /// </summary>
        private void FindDriver(string searchString)
        {
            if (!string.IsNullOrEmpty(searchString))
            {
                for (int i = 0; i < driverListBox.Items.Count; i++)
                {
                    string item = driverListBox.Items[i].ToString();
                    // Strip the place and trim the remaining string
                    string strippedItem = item.Substring(item.IndexOf('.') + 1).Trim();

                    if (strippedItem.Equals(searchString, StringComparison.OrdinalIgnoreCase))
                    {
                        driverListBox.SelectedIndex = i;
                        return;
                    }

                }
                //If the code hits this message here, somethings wrong
                Console.WriteLine("Interner Error - Fahrer nicht vorhanden");
                // Item not found
            }
        }
        /// <summary>
        /// The ring is drawn first so driver ticks, labels and markers sit on top of it.
        /// </summary>
        private void CircleOfDoomView_Paint(object sender, PaintEventArgs e)
        {
            DrawCircle(e.Graphics);
            DrawAllDrivers(e.Graphics);
        }
        /// <summary>
        /// Paints the whole form with BackColor, then layers a 1px black outer line, the grey ring,
        /// a filled inner disc inset 5px, a black inner line and a tick at the top where lap
        /// distance 0 sits; e.g. radius 146.25 and width 20 give outer line radius 156.75 and inner
        /// disc radius 141.25.
        /// </summary>
        private void DrawCircle(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.None;
            float centerX = CalculateCenterX;
            float centerY = CalculateCenterY;
            float codRadius = Math.Min(centerX, centerY) * CircleDimensionMulti;

            Color backgroundColor;

            using (Brush backgroundBrush = new SolidBrush(BackColor))
            {
                g.FillRectangle(backgroundBrush, 0, 0, this.Width, this.Height);
            }

            // Matches the BackColor chosen in the constructor, so the inner disc is see-through in
            // transparent mode.
            if (CODBackgroundTransparend)
            {
                backgroundColor = Color.Lime;
            }
            else 
            {
                backgroundColor = Color.Black;
            }
            float borderWidth1Black = 1f;
            float borderWidth2Black = 1f;
            float innerInset = 5f;


            // Draw outer black circle
            float outerRadius = codRadius + CODLineWidth / 2f  + borderWidth1Black / 2;
            // The outer radius places the 1px line just outside the ring's outer edge.
            using (Pen pen = new Pen(Color.Black, borderWidth1Black))
            {
                g.DrawEllipse(pen, centerX - outerRadius, centerY - outerRadius, outerRadius * 2, outerRadius * 2);
            }

            // Draw Grey Circle Border
            using (Pen pen3 = new Pen(Color.LightGray, CODLineWidth))
            {
                // The pen is centred on the path, so the ring spans codRadius ± CODLineWidth / 2.
                g.DrawEllipse(pen3, centerX - codRadius, centerY - codRadius, codRadius * 2, codRadius * 2);
            }

            // Draw COD Background black filled Center + Border 
            float innerRadius = codRadius - innerInset;
            using (Brush centerBrush = new SolidBrush(backgroundColor))
            {
                g.FillEllipse(centerBrush, centerX - innerRadius, centerY - innerRadius, innerRadius * 2, innerRadius * 2);
            }

            using (Pen pen2 = new Pen(Color.Black, borderWidth2Black))
            {
                g.DrawEllipse(pen2, centerX - innerRadius, centerY - innerRadius, innerRadius * 2, innerRadius * 2);
            }

            // Draw the vertical line at the top in light gray
            using (Pen lightGrayPen = new Pen(Color.LightGray, 5))
            {
                float startX = centerX;
                // With CODLineWidth 20 the top tick runs from 20px beyond the ring path to 10px
                // inside it.
                float startY = centerY - codRadius - (CODLineWidth);
                float endX = centerX;
                float endY = centerY - codRadius + (CODLineWidth * 0.5f);

                g.DrawLine(lightGrayPen, startX, startY, endX, endY);
            }
        }
        /// <summary>
        /// Angle = CurrentDistance / totalLapDistance * 360, shifted by -90° so 0 is at the top
        /// and, with screen y pointing down, increases clockwise; e.g. 1250 m of a 5000 m lap is
        /// 90°, at three o'clock.
        /// </summary>
        private void DrawAllDrivers(Graphics g)
        {
            float centerX = CalculateCenterX;
            float centerY = CalculateCenterY;
            float codRadius = Math.Min(centerX, centerY) * CircleDimensionMulti;

            float codOuterRadius = codRadius + CODLineWidth * 0.5f;
            // A negative inset makes each tick run from the ring's outer edge toward the centre,
            // 13px for width 20.
            float codLineInset = CODLineWidth * -0.65f;
            // Draw each driver on the circle
            foreach (DriverInfo driver in driverInfos)
            {
                float driverPosition = driver.CurrentDistance / totalLapDistance * 360;
                float currentAngle = (float)(driverPosition * (Math.PI / 180));

                // Calculate the driver position markers on the circle 
                float driverOnCODX = centerX + codRadius * (float)Math.Cos(currentAngle - Math.PI / 2);
                float driverOnCODY = centerY + codRadius * (float)Math.Sin(currentAngle - Math.PI / 2);

                // Draw the driver position marker with their color
                Color lineColor = driver.Color;

                using (var pen = new Pen(lineColor, driverLineWidth))
                {
                    float driverLineStartX = centerX + codOuterRadius * (float)Math.Cos(currentAngle - Math.PI / 2);
                    float driverLineStartY = centerY + codOuterRadius * (float)Math.Sin(currentAngle - Math.PI / 2);
                    float driverLineEndX = driverLineStartX + codLineInset * (float)Math.Cos(currentAngle - Math.PI / 2);
                    float driverLineEndY = driverLineStartY + codLineInset * (float)Math.Sin(currentAngle - Math.PI / 2);
                    g.DrawLine(pen, driverLineStartX, driverLineStartY, driverLineEndX, driverLineEndY);
                }

                // Draw driver name next to the position marker
                float labelX = centerX + (codRadius + driverNameDistanceToCOD) * (float)Math.Cos(currentAngle - Math.PI / 2);
                float labelY = centerY + (codRadius + driverNameDistanceToCOD) * (float)Math.Sin(currentAngle - Math.PI / 2);
                // Measured with the standard font so the label box fits the text that is drawn
                // into it.
                SizeF textSize = g.MeasureString(driver.DriverShortname, codFontStandard);

                // The selected driver's label box is filled with its team colour and all others
                // with black, padded by 10 x 5 and centred on the label point.
                using (Brush backgroundBrush = new SolidBrush(IsDriverSelected(driver) ? lineColor : Color.Black))
                {
                    float backgroundWidth = textSize.Width + 10; // Adjust the padding as needed
                    float backgroundHeight = textSize.Height + 5;
                    g.FillRectangle(backgroundBrush, labelX - backgroundWidth / 2, labelY - backgroundHeight / 2, backgroundWidth, backgroundHeight);
                }

                using (Brush textBrush = new SolidBrush(Color.White))
                {
                    g.DrawString(driver.DriverShortname, codFontStandard, textBrush, labelX - textSize.Width / 2, labelY - textSize.Height / 2);
                }

                // Called per driver inside the loop, so later drivers in place order can paint
                // over earlier ones' labels.
                MarkSelectedDriverAndShowDeltaWindows(driver, g, centerX, centerY, codRadius);
            }
        }

        /// <summary>
        /// Centres the name with the bold font on a box in the given colour, picking white text on
        /// dark colours (brightness below 0.5) and black otherwise.
        /// </summary>
        private void DrawSelectedDriverNameWithColoredBackground(Graphics g, string driverShortname, Color backgroundColor, float labelX, float labelY)
        {
            SizeF textSize = g.MeasureString(driverShortname, codFontSelected);
            RectangleF backgroundRectangle = new RectangleF(labelX - textSize.Width / 2, labelY - textSize.Height / 2, textSize.Width, textSize.Height);

            using (Brush backgroundBrush = new SolidBrush(backgroundColor))
            {
                g.FillRectangle(backgroundBrush, backgroundRectangle);
            }

            // Use a readable text color on the driver color
            Brush textBrush = backgroundColor.GetBrightness() < 0.5 ? Brushes.White : Brushes.Black;
            g.DrawString(driverShortname, codFontSelected, textBrush, labelX - textSize.Width / 2, labelY - textSize.Height / 2);
        }

        private bool IsDriverSelected(DriverInfo driver) 
        {
            return driver.DriverId == selectedDriverId;
        }
        /// <summary>
        /// Draws the centre info, then for the selected driver with a best lap converts
        /// pitstopDelta into distance at best-lap pace; e.g. a 5000 m lap in 100 s is 50 m/s, so 24
        /// s is 1200 m and 24 + 2 s is 1300 m behind the driver.
        /// </summary>
        private void MarkSelectedDriverAndShowDeltaWindows(DriverInfo driver, Graphics g, float centerX, float centerY, float radius)
        {
            DrawDriverInfo(g, driver, centerX, centerY);

            //If Driver is selected marker time delta windows
            if (IsDriverSelected(driver) && driver.BestLapTime > 0) 
            {
                // Berechnung der Meter pro Sekunde basierend auf der besten Rundenzeit
                float metersPerSecond = totalLapDistance / driver.BestLapTime;

                // Berechnung der Meter für die angegebene Zeit
                float distanceForTime = metersPerSecond * pitstopDelta;

                // Calculate the rear position x meter behind the driver position marker
                float distancePosition = ((driver.CurrentDistance - distanceForTime) / totalLapDistance) * 360;
                // A driver at 1000 m gives -200 m, or -14.4°; negative angles need no wrapping
                // because sine and cosine are periodic.
                float positionRadians = (float)(distancePosition * (Math.PI / 180));

                float rearDriverX = centerX + radius * (float)Math.Cos(positionRadians - Math.PI / 2);
                float rearDriverY = centerY + radius * (float)Math.Sin(positionRadians - Math.PI / 2);

                // Berechnung der Meter für den Fenster Wert
                float distanceForTimeWindow = metersPerSecond * (pitstopDelta + pitstopDeltaWindow);

                // Calculate the rear position x meter behind the driver position marker
                float distancePositionWindow = ((driver.CurrentDistance - distanceForTimeWindow) / totalLapDistance) * 360;
                float positionRadiansWindow = (float)(distancePositionWindow * (Math.PI / 180));

                float rearDriverXWindow = centerX + radius * (float)Math.Cos(positionRadiansWindow - Math.PI / 2);
                float rearDriverYWindow = centerY + radius * (float)Math.Sin(positionRadiansWindow - Math.PI / 2);

                using (Pen pen = new Pen(driver.Color, 2))
                {
                    float factor = radius + CODLineWidth;  // Draw larger circle that goes outside of the COD circle
                    DrawIntersectionMarker(g, pen, rearDriverX, rearDriverY, factor);
                    DrawIntersectionMarker(g, pen, rearDriverXWindow, rearDriverYWindow, factor);
                }
            }
        }

        /// <summary>
        /// Draws a 60px radial line centred on the point, along the direction from the circle
        /// centre; the 5px black line under the 3px coloured line gives the coloured line an
        /// outline.
        /// </summary>
        private void DrawIntersectionMarker(Graphics g, Pen pen, float intersectionX, float intersectionY, float outerRadius)
        {
            // Berechnen Sie die Richtung der Linie zur Mitte des Kreises
            float centerX = CalculateCenterX;  // Mittelpunkt des Kreises (x-Koordinate)
            float centerY = CalculateCenterY;  // Mittelpunkt des Kreises (y-Koordinate)

            float dirX = intersectionX - centerX;
            float dirY = intersectionY - centerY;
            float length = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
            // A point exactly at the centre has no direction, so nothing is drawn.
            if (length == 0) return; // Vermeiden Sie Division durch Null

            // Normieren Sie die Richtung
            dirX /= length;
            dirY /= length;

            // Berechnen Sie die Enden der Markierungslinie
            float endX1 = intersectionX + dirX * 30;  // Länge der Markierung
            float endY1 = intersectionY + dirY * 30;
            float endX2 = intersectionX - dirX * 30;
            float endY2 = intersectionY - dirY * 30;

            // Draw a black outline first, then overlay the colored pen
            using (var blackPen = new Pen(Color.Black, 5))
            {
                blackPen.StartCap = LineCap.Round;
                blackPen.EndCap = LineCap.Round;
                g.DrawLine(blackPen, endX1, endY1, endX2, endY2);
            }

            // Draw colored Delta Pitstop marker
            using (var coloredPen = new Pen(pen.Color, 3))
            {
                coloredPen.StartCap = LineCap.Round;
                coloredPen.EndCap = LineCap.Round;
                g.DrawLine(coloredPen, endX1, endY1, endX2, endY2);
            }
        }


        /// <summary>
        /// Draws DriverInfo when selected
        /// </summary>
        private void DrawDriverInfo(Graphics g, DriverInfo driver, float centerX, float centerY)
        {
            // Runs for every driver, so this early return keeps the info block to the selected
            // one.
            if (!IsDriverSelected(driver)) return;

            // Font sizes scale with the inner radius; e.g. 146.25 - 20 = 126.25 gives a 37.9 name
            // font, a 15.2 delta font and an 18.9 place font.
            float radius = Math.Min(centerX, centerY) * CircleDimensionMulti - CODLineWidth;

            Font driverNameFont = new Font("Arial", radius * 0.3f, FontStyle.Bold);
            Font deltaFont = new Font("Arial", radius * 0.12f);
            Font placeFont = new Font("Arial", driverNameFont.Size / 2);

            string driverName = driver.DriverShortname;
            string deltaText = $"Delta {pitstopDelta}s";
            string placeText = $"P{driver.CurrentPlace}";

            SizeF driverNameSize = g.MeasureString(driverName, driverNameFont);
            SizeF deltaSize = g.MeasureString(deltaText, deltaFont);
            SizeF placeSize = g.MeasureString(placeText, placeFont);

            // Calculate positions with more padding and ensure center alignment
            float centerLine = centerX + (deltaSize.Width / 2);
            float driverNameX = centerLine - driverNameSize.Width;
            float driverNameY = centerY - driverNameSize.Height * 0.75f;
            float deltaX = centerX - (deltaSize.Width / 2);
            float deltaY = centerY + (driverNameSize.Height * 0.05f);

            float padding = 5;
            float placeX = centerLine - padding;
            float placeY = centerY - (placeSize.Height / 3);

            // Draw driver info with outline
            DrawTextWithOutline(g, driverName, driverNameFont, driverNameX, driverNameY);
            DrawTextWithOutline(g, placeText, placeFont, placeX, placeY);
            DrawTextWithOutline(g, deltaText, deltaFont, deltaX, deltaY);
            // The fonts are created on every paint, so they are disposed here.
            driverNameFont.Dispose();
            deltaFont.Dispose();
            placeFont.Dispose();
        }

        /// <summary>
        /// AddString takes the em size in pixels, so point sizes are converted with DpiY / 72; the
        /// white fill is drawn after the 3px black stroke and covers its inner half.
        /// </summary>
        private void DrawTextWithOutline(Graphics g, string text, Font font, float x, float y)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddString(
                    text,
                    font.FontFamily,
                    (int)font.Style,
                    g.DpiY * font.Size / 72,
                    new PointF(x, y),
                    StringFormat.GenericDefault
                );

                using (Pen outlinePen = new Pen(Color.Black, 3) { LineJoin = LineJoin.Round })
                {
                    g.DrawPath(outlinePen, path);
                }

                using (Brush fillBrush = new SolidBrush(Color.White))
                {
                    g.FillPath(fillBrush, path);
                }
            }
        }

        /// <summary>
        /// Returns the value of the first key, in dictionary enumeration order, that occurs
        /// case-sensitively in the name; returns null when no key matches.
        /// </summary>
        private static string FindColorByPartialName(string searchString)
        {
            foreach (var item in teamColors)
            {
                if (searchString.Contains(item.Key))
                {
                    return item.Value;
                }
            }
            return null; // Return null if no match is found
        }

        /// <summary>
        /// ColorTranslator.FromHtml gives Color.Empty for a null name, so vehicles with no matching
        /// key are drawn green.
        /// </summary>
        private Color GetTeamColor(string teamName)
        {
            string colorByName = FindColorByPartialName(teamName);

            //Return the Teamcolor if it is included else green
            Color htmlBackColor = ColorTranslator.FromHtml(colorByName);
            return htmlBackColor != Color.Empty ? htmlBackColor : Color.Green;
        }

        /// <summary>
        /// Splits only at the first ". ", so "12. Anna B." gives "Anna B."; text without the
        /// separator gives an empty string.
        /// </summary>
        public string ExtractDriverName(string listBoxEintrag)
        {
            string[] parts = listBoxEintrag.Split(new string[] { ". " }, 2, StringSplitOptions.None);
            if (parts.Length > 1)
            {
                return parts[1];
            }
            else return string.Empty;
        }

        /// <summary>
        /// Also fires when FindDriver restores a selection; matching is by full name, so of two
        /// drivers with the same name the higher-placed one is chosen.
        /// </summary>
        private void DriverListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (driverListBox.SelectedIndex != -1)
            {
                string selectedDriverName = ExtractDriverName(driverListBox.SelectedItem.ToString());

                var selectedDriver = driverInfos.FirstOrDefault(d => d.DriverFullName == selectedDriverName);
                if (selectedDriver != null)
                { 
                    this.selectedDriverId = selectedDriver.DriverId;
                    Invalidate();
                }
            }
        }

        private void CircleOfDoomView_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// The two circle fonts are created by this form, so they are released together with the
        /// designer components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                codFontStandard?.Dispose();
                codFontSelected?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list box is anchored top, bottom and right, so it stays on the right edge when the
        /// form is resized, and the circle centre moves with it.
        /// </summary>
        private void InitializeComponent()
        {
            this.driverListBox = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // driverListBox
            // 
            this.driverListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.driverListBox.BackColor = System.Drawing.SystemColors.MenuText;
            this.driverListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.driverListBox.ForeColor = System.Drawing.SystemColors.Window;
            this.driverListBox.Location = new System.Drawing.Point(625, 5);
            this.driverListBox.Name = "driverListBox";
            this.driverListBox.Size = new System.Drawing.Size(172, 446);
            this.driverListBox.TabIndex = 0;
            this.driverListBox.SelectedIndexChanged += new System.EventHandler(this.DriverListBox_SelectedIndexChanged);
            // 
            // CircleOfDoomView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.driverListBox);
            this.Name = "CircleOfDoomView";
            this.Text = "Circle of Doom";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.CircleOfDoomView_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
