/*
 * Tests through the program's own code: the hub handlers of Program are called as the hub
 * connections call them, the window runs its own message loop, and the start and close run the
 * built program. Needs MariaDB set up as README.md says, and an X display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DataAnalyser;
using DataInterpreter;
using MySql.Data.MySqlClient;
using rF2_SharedMemPlug2SignalR;
using Xunit;
using static DataAnalyser.DatabaseHandler;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataInterpreter.Tests
{
    /// <summary>
    /// The assembly attribute above runs these tests one at a time, since they share the database's
    /// test rows, Console.Out and the current directory.
    /// </summary>
    public class DataInterpreterTests
    {
        /// <summary>
        /// Vehicle IDs are all above 900, so Rows and the cleanup touch only test rows. Places 2,
        /// 1, 3 make the sorted overlay list Erika, Max, Hans, and only 901 has mInPits set.
        /// </summary>
        const string ThreeCars = @"{""mScoringInfoAdapted"":{""mLapDist"":5000,""mNumVehicles"":3},""mVehiclesAdapted"":[
            {""mID"":901,""mDriverName"":""Max Mustermann"",""mVehicleName"":""Ferrari 499P #50"",""mLapDist"":1200,""mPlace"":2,""mBestLapTime"":100.5,""mInPits"":1},
            {""mID"":902,""mDriverName"":""Erika Musterfrau"",""mVehicleName"":""Privat #8"",""mLapDist"":2500,""mPlace"":1,""mBestLapTime"":99.8,""mInPits"":0},
            {""mID"":903,""mDriverName"":""Hans Li"",""mVehicleName"":""Privat #99"",""mLapDist"":4000,""mPlace"":3,""mBestLapTime"":101.2,""mInPits"":0}]}";
        /// <summary>
        /// Vehicle 903 is gone, 901 has moved to place 1 and left the pits, and the array order is
        /// swapped, so a selection kept by index would land on the wrong driver.
        /// </summary>
        const string TwoCarsLater = @"{""mScoringInfoAdapted"":{""mLapDist"":5000,""mNumVehicles"":2},""mVehiclesAdapted"":[
            {""mID"":902,""mDriverName"":""Erika Musterfrau"",""mVehicleName"":""Privat #8"",""mLapDist"":2600,""mPlace"":2,""mBestLapTime"":99.8,""mInPits"":0},
            {""mID"":901,""mDriverName"":""Max Mustermann"",""mVehicleName"":""Ferrari 499P #50"",""mLapDist"":2700,""mPlace"":1,""mBestLapTime"":100.5,""mInPits"":0}]}";
        /// <summary>
        /// 904 never appears in a scoring message, so its telemetry row takes the PitstopFlag
        /// default of not in the pits.
        /// </summary>
        const string TwoCarsTelemetry = @"{""mNumVehicles"":2,""mVehiclesAdapted"":[{""mID"":901,""mLapNumber"":5,""mFuel"":40.5},{""mID"":904,""mLapNumber"":4,""mFuel"":12}]}";

        static readonly Program.DatabaseSettings settings = Program.LoadConfiguration();

        static void Receive(string handler, params object[] arguments)
        {
            // Looks up the non-public static handler by name. A wrong name gives null and a
            // NullReferenceException, and a handler that throws surfaces as
            // TargetInvocationException; either fails the test.
            typeof(Program).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        static string Query(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(settings.ConnectionStrings))
            {
                connection.Open();
                // ExecuteScalar returns only the first column of the first row, which is enough
                // for the single GROUP_CONCAT value Rows asks for.
                return Convert.ToString(new MySqlCommand(sql, connection).ExecuteScalar());
            }
        }

        static string Rows(string table)
        {
            // Gives one string such as "901:1,902:0", ordered by the ID column, so a test can
            // compare both order and pit state in one assertion.
            return Query($"SELECT GROUP_CONCAT(CONCAT(VehicleID, ':', InPits) ORDER BY ID) FROM {table} WHERE VehicleID > 900");
        }

        static string FolderWithSettings(Func<string, string> change)
        {
            // A fresh folder per call, so a changed appsettings.json never touches the test's own
            // copy; teamlist.json is copied alongside it unchanged.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, "appsettings.json"), change(File.ReadAllText("appsettings.json")));
            File.Copy("teamlist.json", Path.Combine(folder, "teamlist.json"));
            return folder;
        }

        [Fact]
        public void StartOpensWindowEvenWithoutHubAndClosingEndsProcess()
        {
            // Port 1 means no hub can be reached, so the program has to start and report
            // connection errors rather than connect.
            string folder = FolderWithSettings(text => text.Replace("127.0.0.1:5000", "127.0.0.1:1"));
            var start = new ProcessStartInfo("mono", '"' + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataInterpreter.exe") + '"')
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true
            };
            var output = new StringBuilder();
            // Runs the built program under mono in the temporary folder, with its output captured
            // so the test can read it.
            using (Process program = Process.Start(start))
            {
                // The handlers fire on thread-pool threads while SpinUntil reads the buffer, so
                // both sides lock it.
                program.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();
                program.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginErrorReadLine();
                try
                {
                    // Waits up to 60 seconds for exactly three connection-error lines; the whole
                    // output is the failure message.
                    Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.ToString().Split('\n').Count(l => l.StartsWith("Fehler beim Starten der Verbindung")) == 3; }, 60000), output.ToString());
                    // Asks again until the program ends: a window of that name may not be the program's yet.
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        Process.Start("/usr/bin/python3", "CloseWindow.py").WaitForExit();
                        // Each close attempt gets one second for the process to end before the
                        // script runs again.
                        return program.WaitForExit(1000);
                    }, 60000));
                    Assert.Equal(0, program.ExitCode);
                    Assert.StartsWith("Version: ", output.ToString());
                    Assert.Contains(" - 27.04.2025", output.ToString());
                }
                finally
                {
                    // Runs even when an assertion fails, so no program outlives the test.
                    if (!program.HasExited) program.Kill();
                }
            }
        }

        [Fact]
        public void SettingsFileSetsEveryKey()
        {
            // Every public property of the loaded settings must be non-null, so a key missing from
            // appsettings.json fails here.
            Assert.All(typeof(Program.DatabaseSettings).GetProperties(), property => Assert.NotNull(property.GetValue(settings)));
        }

        [Fact]
        public void ScoringRowsSetPitFlagsThatTelemetryRowsCarry()
        {
            // Deletes only rows with IDs above 900, leaving other data in place; both statements
            // go in one call.
            Query("DELETE FROM vehicle_scoring WHERE VehicleID > 900; DELETE FROM telemetry WHERE VehicleID > 900");
            var handler = new DatabaseHandler(settings);
            var pitstopFlag = new PitstopFlag();

            Receive("ReadReceivedScoringData", ThreeCars, handler, pitstopFlag);
            // This message has no vehicle array, so WriteRows returns early and writes nothing.
            Receive("ReadReceivedScoringData", @"{""mScoringInfoAdapted"":{""mNumVehicles"":0}}", handler, pitstopFlag);
            Receive("ReadReceivedTelemetryData", TwoCarsTelemetry, handler, pitstopFlag);
            Receive("ReadReceivedTelemetryData", TwoCarsTelemetry.Replace(@"""mNumVehicles"":2", @"""mNumVehicles"":0"), handler, pitstopFlag);

            // 901:1 comes from its mInPits of 1; the empty message at 296 added no rows.
            Assert.Equal("901:1,902:0,903:0", Rows("vehicle_scoring"));
            // 901 carries the pit state stored by the scoring write at 295; 904 falls back to 0.
            Assert.Equal("901:1,904:0", Rows("telemetry"));
        }

        [Fact]
        public void BadJsonAndUnreachableDatabaseAreOnlyReported()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Port 1 makes Open throw a MySqlException, which WriteRows catches and prints
                // instead of rethrowing.
                var handler = new DatabaseHandler(new Program.DatabaseSettings { ConnectionStrings = "Server=127.0.0.1;Port=1;Database=rf2;Uid=rf2;Pwd=rf2;" });
                Receive("ReadReceivedScoringData", "kein json", handler, new PitstopFlag());
                Receive("ReadReceivedVehicleyDataForCOD", "kein json");
                Receive("ReadReceivedScoringData", ThreeCars, handler, new PitstopFlag());
                Receive("ReadReceivedTelemetryData", TwoCarsTelemetry, handler, new PitstopFlag());
            }
            finally
            {
                Console.SetOut(console);
            }
            // One deserialization line each for the two "kein json" messages at 313 and 314.
            Assert.Equal(2, output.ToString().Split('\n').Count(l => l.StartsWith("Fehler bei der Deserialisierung")));
            Assert.Contains("Fehler beim Schreiben der Scoringdaten", output.ToString());
            Assert.Contains("Fehler beim Schreiben der Telemetriedaten", output.ToString());
        }

        [Fact]
        public async Task OverlayListsCarsByPlaceInTeamColoursAndKeepsSelection()
        {
            var shown = new TaskCompletionSource<CircleOfDoomView>();
            string testFolder = Environment.CurrentDirectory;
            // The window reads its settings while it is created on the task below, so the current
            // directory points at the changed copy until the window is shown.
            Environment.CurrentDirectory = FolderWithSettings(text => text.Replace(@"""24""", @"""24.5""").Replace(@"""2""", @"""2.5"""));
            _ = Task.Run(() =>
            {
                CircleOfDoomView window = CircleOfDoomView.Instance;
                window.Shown += (s, e) => shown.SetResult(window);
                // The window needs its own message loop on its own thread, as it would have in the
                // program.
                Application.Run(window);
            });
            Task opened = await Task.WhenAny(shown.Task, Task.Delay(30000));
            Environment.CurrentDirectory = testFolder;
            // Fails if the 30-second delay finished before the window was shown.
            Assert.Same(shown.Task, opened);
            CircleOfDoomView view = await shown.Task;
            Assert.Equal(new[] { 24.5f, 2.5f }, new[] { view.pitstopDelta, view.pitstopDeltaWindow });
            ListBox list = view.Controls.OfType<ListBox>().Single();
            // The list belongs to the window's thread. Invoke is queued behind drawing posted with
            // BeginInvoke, as DoDaCircleOfDoom posts it, so the items are read after the message
            // has been drawn.
            Func<string[]> items = () => (string[])view.Invoke((Func<string[]>)(() => list.Items.Cast<object>().Select(i => i.ToString()).ToArray()));
            try
            {
                Receive("ReadReceivedVehicleyDataForCOD", ThreeCars);
                Assert.Equal(new[] { "1. Erika Musterfrau", "2. Max Mustermann", "3. Hans Li" }, items());
                var drivers = (List<CircleOfDoomView.DriverInfo>)typeof(CircleOfDoomView)
                    .GetField("driverInfos", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
                // Colours are compared in place order: the red one is Max Mustermann's Ferrari at
                // place 2, and the two private entries are green.
                Assert.Equal(new[] { Color.Green, ColorTranslator.FromHtml("#DC0000"), Color.Green }.Select(c => c.ToArgb()), drivers.Select(d => d.Color.ToArgb()));
                using (var picture = new Bitmap(view.Width, view.Height))
                {
                    view.Invoke((Action)(() => view.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size))));
                    // Checks the pixel 20 pixels from the left edge at half the window's height.
                    Assert.Equal(Color.Black.ToArgb(), picture.GetPixel(20, view.Height / 2).ToArgb());
                }

                // Index 1 is "2. Max Mustermann" in the first list.
                view.Invoke((Action)(() => list.SelectedIndex = 1));
                Receive("ReadReceivedVehicleyDataForCOD", TwoCarsLater);
                Assert.Equal(new[] { "1. Max Mustermann", "2. Erika Musterfrau" }, items());
                // Max is now first, yet stays selected, so the selection follows the driver rather
                // than index 1, which is now Erika.
                Assert.Equal("1. Max Mustermann", (string)view.Invoke((Func<string>)(() => list.SelectedItem.ToString())));
            }
            finally
            {
                // Closing the window ends Application.Run, so its thread finishes along with the
                // test.
                view.Invoke((Action)view.Close);
            }
        }

        [Fact]
        public void ShortNameIsFirstThreeLettersOfLastWordInUpperCase()
        {
            Assert.Equal("MUS", Utilitys.GetDrvierThreeCharName("Max Mustermann"));
            // Splitting on whitespace drops the empty entries, so the last word is "Li". Being
            // shorter than three letters, it is kept whole.
            Assert.Equal("LI", Utilitys.GetDrvierThreeCharName(" Hans  Li "));
            Assert.Equal("", Utilitys.GetDrvierThreeCharName(""));
            // A null name is treated as empty and gives "".
            Assert.Equal("", Utilitys.GetDrvierThreeCharName(null));
        }
    }
}
