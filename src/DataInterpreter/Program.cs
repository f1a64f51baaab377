/*
 * Loads settings from appsettings.json and starts the overlay form's message loop on a background
 * task. Three hub connections run alongside it and share one DatabaseHandler. The telemetry and
 * scoring connections each keep only the newest message in a locked variable. A 100 ms timer then
 * passes that message, with a shared PitstopFlag, to the database handler, so a burst of messages
 * between two ticks becomes a single write. The overlay connection handles every scoring message
 * straight away. Closing the form cancels the shared token and ends the process.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using rF2SharedMemory.rFactor2Data;
using System.Threading;
using System.Windows.Forms;
using DataAnalyser;
using static DataAnalyser.DatabaseHandler;


namespace DataInterpreter
{
    internal class Program
    {
        /// <summary>
        /// Cancelled only from the form's FormClosed handler; the two buffered hub loops check its
        /// token once per second to know when to stop.
        /// </summary>
        private static CancellationTokenSource _cts;

        /// <summary>
        /// Every setting, including numeric and on/off ones, is held as a string exactly as written
        /// in the JSON; property names must match the JSON keys to be filled, and absent keys leave
        /// the property null.
        /// </summary>
        public class DatabaseSettings
        {
            public string ConnectionStrings { get; set; }
            /// <summary>
            /// Base address shared by all hub connections; each path below is joined to it as base
            /// + "/" + path, with no trimming of slashes already present.
            /// </summary>
            public string SignalRHubURL { get; set; }
            public string SignalRHubPath_Dedi_TelemetryData { get; set; }
            public string SignalRHubPath_Dedi_ScoringData { get; set;}
            public string CODLineWidth { get; set; }
            public string DriverListPositionLeftRight { get; set; }
            public string PitstopDeltaTime { get; set; }
            public string PitstopDeltaTimeWindow { get; set; }
            public string DriverListFontSize { get; set; }
            public string DriverOnCircleFontSize { get; set; }
            public string DriverSelectedOnCircleFontSize { get; set; }

            public string DriverNameDistanceToCOD { get; set; }
            public string DriverLineWidth { get; set; }
            public string BackgroundTransparend { get; set; }
            public string ShowDeltaTimeInfo { get; set; }
        }
        /// <summary>
        /// Reads appsettings.json from the working directory; any exception, from reading the file
        /// or parsing it, shows a message box and returns null instead of propagating.
        /// </summary>
        public static DatabaseSettings LoadConfiguration()
        {
            try
            {
                string filePath = "appsettings.json";
                string jsonst = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject<DatabaseSettings>(jsonst);

            }
            catch ( Exception ) 
            {
                MessageBox.Show("ERROR: appsettings.json ist nicht vorhanden " + "\r\n" + "Das Programm wird Beendet.");
                return null;
            }
        }

        [STAThread]
        static async Task Main(string[] args)
        {
            try
            {
                // Get the assembly's version
                Version version = typeof(Program).Assembly.GetName().Version;

                // Print the version to the console
                Console.WriteLine($"Version: {version} - 27.04.2025");

                // Settings must exist before the handler is built, because the hub methods read
                // them back only through dbHandler.dbSettings.
                DatabaseSettings dbSettings = LoadConfiguration();
                PitstopFlag pitstopFlag = new PitstopFlag();
                DatabaseHandler dbHandler = new DatabaseHandler(dbSettings);

                _cts = new CancellationTokenSource();


                // Application.Run blocks, so the form's message loop gets its own thread-pool
                // thread while Main goes on to await the hub tasks; the close handler is attached
                // before the loop starts so closing the form is always seen.
                Task drawingTask = Task.Run(() =>
                {
                    CircleOfDoomView.Instance.FormClosed += (s, e) =>
                    {
                        // Cancel first so the buffered loops can see the token, then
                        // Environment.Exit ends the whole process at once, including the overlay
                        // connection, which never checks the token.
                        _cts.Cancel();
                        Environment.Exit(0);
                    };

                    Application.Run(CircleOfDoomView.Instance);
                });

                // Main waits here until all three connection tasks end.
                await Task.WhenAll(
                StartSignalRHub_TelemetryData(dbHandler, pitstopFlag, _cts.Token),
                StartSignalRHub_ScoringData(dbHandler, pitstopFlag, _cts.Token),
                StartCircleOfDoomViewer(dbHandler)
                );

                await drawingTask;
            }
            catch(Exception) 
            {
                
            }
        }

        /// <summary>
        /// Separates receiving from processing. The ReceiveData handler only overwrites latestData,
        /// and a timer takes the value and clears it every 100 ms. If three messages arrive within
        /// one tick, only the third is written; a tick with nothing new does nothing. Returns only
        /// after the token is cancelled, then disposes the timer and stops the connection.
        /// </summary>
        static async Task StartSignalRHub_TelemetryData(DatabaseHandler dbHandler, PitstopFlag pitstopFlag, CancellationToken token)
        {
            var dbSettings = dbHandler.dbSettings;

            string HubURL = dbSettings.SignalRHubURL + "/" + dbSettings.SignalRHubPath_Dedi_TelemetryData;

            var connection = new HubConnectionBuilder()
                .WithUrl(HubURL)
                .Build();

            // One-slot handoff between the hub's receive thread and the timer thread; null means
            // nothing new since the last tick.
            string latestData = null;
            object dataLock = new object(); // Verwenden, um Zugriffe auf latestData zu synchronisieren

            // Eventhandler für empfangene Daten
            connection.On<string>("ReceiveData", (data) =>
            {
                lock (dataLock)
                {
                    latestData = data; // Aktualisiere den letzten empfangenen Datensatz
                }
            });

            // Timer für die Abarbeitung des letzten Datensatzes
            System.Threading.Timer processingTimer = new System.Threading.Timer(_ =>
            {
                // Runs on a thread-pool thread; the value is taken and the slot cleared inside the
                // lock, while the slower database write runs outside it, so incoming messages
                // never wait for a write.
                string dataToProcess = null;

                lock (dataLock)
                {
                    if (latestData != null)
                    {
                        dataToProcess = latestData;
                        latestData = null; // Marker zurücksetzen
                    }
                }

                if (dataToProcess != null)
                {
                    // Verarbeite den letzten Datensatz
                    ReadReceivedTelemetryData(dataToProcess,dbHandler,pitstopFlag);
                }
            }, null, 0, 100); // Prüft alle 100ms, ob es einen neuen Datensatz gibt

            // Only logs the close and its cause; the wait loop below keeps running until the token
            // is cancelled either way.
            connection.Closed += async (exception) =>
            {
                Console.WriteLine("Verbindung zum Telemetrie-Hub geschlossen.");
                if (exception != null)
                {
                    Console.WriteLine($"Fehler bei der Verbindung: {exception.Message}");
                }
            };

            // A failed start is logged and not rethrown, so the method still waits in its loop
            // until cancellation.
            try
            {
                await connection.StartAsync();
                Console.WriteLine("Verbunden mit dem Telemetrie-Hub.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Starten der Verbindung zum Telemetrie-Hub: {ex.Message}");
            }

            // Programm am Laufen halten, bis es unterbrochen wird
            while (!token.IsCancellationRequested)
            {
                // Checks the token once per second, so this connection can stop up to a second
                // after cancellation.
                await Task.Delay(1000); // Hauptloop hält das Programm am Laufen      
            }

            // Timer anhalten, wenn die Verbindung unterbrochen wird
            processingTimer?.Dispose();

            await connection.StopAsync();
            Console.WriteLine("Verbindung zum Hub getrennt.");
        }

        /// <summary>
        /// Same one-slot buffering and 100 ms timer as the telemetry connection, but on the scoring
        /// hub path and feeding ReadReceivedScoringData.
        /// </summary>
        static async Task StartSignalRHub_ScoringData(DatabaseHandler dbHandler, PitstopFlag pitstopFlag, CancellationToken token)
        {
            var dbSettings = dbHandler.dbSettings;

            string HubURL = dbSettings.SignalRHubURL + "/" + dbSettings.SignalRHubPath_Dedi_ScoringData;

            var connection = new HubConnectionBuilder()
                .WithUrl(HubURL)
                .Build();

            string latestData = null;
            object dataLock = new object(); // Verwenden Sie ein Objekt als Sperre

            // Eventhandler für empfangene Daten
            connection.On<string>("ReceiveData", (data) =>
            {
                lock (dataLock)
                {
                    latestData = data; // Aktualisiere den letzten empfangenen Datensatz
                }
            });

            // Timer für die Abarbeitung des letzten Datensatzes
            System.Threading.Timer processingTimer = new System.Threading.Timer(_ =>
            {
                string dataToProcess = null;

                lock (dataLock)
                {
                    if (latestData != null)
                    {
                        dataToProcess = latestData;
                        latestData = null; // Marker zurücksetzen
                    }
                }

                if (dataToProcess != null)
                {
                    // Verarbeite den letzten Datensatz
                    ReadReceivedScoringData(dataToProcess, dbHandler, pitstopFlag);
                }
            }, null, 0, 100); // Prüft alle 100ms, ob es einen neuen Datensatz gibt

            connection.Closed += async (exception) =>
            {
                Console.WriteLine("Verbindung zum Scoring-Hub geschlossen.");
                if (exception != null)
                {
                    Console.WriteLine($"Fehler bei der Verbindung: {exception.Message}");
                }
            };

            try
            {
                await connection.StartAsync();
                Console.WriteLine("Verbunden mit dem Scoring-Hub.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Starten der Verbindung zum Scoring-Hub: {ex.Message}");
            }

            // Programm am Laufen halten, bis es unterbrochen wird
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(1000); // Hauptloop hält das Programm am Laufen
            }

            // Timer anhalten, wenn die Verbindung unterbrochen wird
            processingTimer?.Dispose();
           
            await connection.StopAsync();
            Console.WriteLine("Verbindung zum Hub getrennt.");
        }

        /// <summary>
        /// Opens a separate connection to the same scoring hub path, without buffering: each
        /// message is deserialized and handed to the overlay on the hub's callback thread. It then
        /// waits on Console.ReadLine rather than the token, so only a console line or the process
        /// exit ends it.
        /// </summary>
        static async Task StartCircleOfDoomViewer(DatabaseHandler dbHandler)
        {      
            var dbSettings = dbHandler.dbSettings;

            string HubURL = dbSettings.SignalRHubURL + "/" + dbSettings.SignalRHubPath_Dedi_ScoringData;

            var connection = new HubConnectionBuilder()
                .WithUrl(HubURL)
                .Build();

            connection.On<string>("ReceiveData", (data) =>
            {
                ReadReceivedVehicleyDataForCOD(data);
            });

            connection.Closed += async (exception) =>
            {
                Console.WriteLine("Verbindung zum Telemetry-Hub geschlossen.");
                if (exception != null)
                {
                    Console.WriteLine($"Fehler bei der Verbindung: {exception.Message}");
                }
            };


            try
            {
                await connection.StartAsync();
                Console.WriteLine("Verbunden mit dem Telemetry-Hub.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fehler beim Starten der Verbindung zum Telemetry-Hub: {ex.Message}");
            }

            Console.ReadLine();
            await connection.StopAsync();
            Console.WriteLine("Verbindung zum Hub getrennt.");
        }

        /// <summary>
        /// Catches only JsonException; the overlay is updated only when the message reports at
        /// least one vehicle and carries a vehicle array.
        /// </summary>
        private static void ReadReceivedVehicleyDataForCOD(string data)
        {
            try
            {
                // Deserialisieren der JSON-Daten zu einem Objekt
                rF2ScoringAdapted receivedobj = JsonConvert.DeserializeObject<rF2ScoringAdapted>(data);

  
                // receivedobj is a struct, so it cannot be null; the count check and the
                // null-array check together skip messages without cars.
                if (receivedobj.mScoringInfoAdapted.mNumVehicles > 0 && receivedobj.mVehiclesAdapted != null)
                {
                    DataAnalyser.DatabaseHandler.DoDaCircleOfDoom(receivedobj);
                    
                }

                // Forces a full collection after every overlay message, which on this path has no
                // 100 ms throttling.
                CleanRAM();
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"Fehler bei der Deserialisierung von Vehicle Daten: {ex.Message}");
            }

            
            
        }
        /// <summary>
        /// Called by the timer at most once per tick, with the newest message; it writes only when
        /// mNumVehicles is positive and the vehicle array is present.
        /// </summary>
        private static void ReadReceivedTelemetryData(string data, DatabaseHandler dbHandler, PitstopFlag pitstopFlag)
        {
            try
            {
                // Deserialisieren der JSON-Daten zu einem Objekt
                rF2TelemetryAdapted receivedobj = JsonConvert.DeserializeObject<rF2TelemetryAdapted>(data);

                Console.WriteLine($"received TelemetryData - timestamp - {DateTime.Now}");

                if (receivedobj.mNumVehicles > 0 && receivedobj.mVehiclesAdapted != null)
                {
                    dbHandler.WriteTelemetryData(receivedobj, pitstopFlag);
                }

                CleanRAM();
            }
            catch (JsonException ex)
            {
                Console.WriteLine($"Fehler bei der Deserialisierung von Telemetriedaten: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the telemetry path, passes every deserialized message to WriteVehicleScoringData
        /// with no vehicle-count check.
        /// </summary>
        private static void ReadReceivedScoringData(string data, DatabaseHandler dbHandler, PitstopFlag pitstopFlag)
        {
            try
            {
                // Deserialisieren der JSON-Daten zu einem Objekt
                rF2ScoringAdapted receivedobj = JsonConvert.DeserializeObject<rF2ScoringAdapted>(data);

                Console.WriteLine($"received ScoringData - timestamp - {DateTime.Now}");               
                dbHandler.WriteVehicleScoringData(receivedobj, pitstopFlag);
                CleanRAM();

            }
            catch (JsonException ex)
            {
                Console.WriteLine($"Fehler bei der Deserialisierung von Fahrzeugdaten: {ex.Message}");
            }                     
        }

        /// <summary>
        /// Blocks the calling thread for a full collection and then for all pending finalizers; the
        /// timer threads and the hub callback thread call it after every message they handle.
        /// </summary>
        public static void CleanRAM() 
        {
            // Zwangsweise den Garbage Collector zum Bereinigen des Speichers aufrufen
            GC.Collect();

            // Warten, bis der Garbage Collector den Finalizer ausführt
            GC.WaitForPendingFinalizers();
        }
    }
}
