/*
 * Writes the buffered hub messages to the database and hands the overlay messages to the window.
 * Each message is one write: one connection, one transaction and one INSERT row per vehicle, on
 * the tables of schema.sql. The scoring write keeps every vehicle's pit state in the shared
 * PitstopFlag, which the telemetry write stores with each of its rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DataInterpreter;
using MySql.Data.MySqlClient;
using rF2SharedMemory.rFactor2Data;

namespace DataAnalyser
{
    internal class DatabaseHandler
    {
        public Program.DatabaseSettings dbSettings;

        public DatabaseHandler(Program.DatabaseSettings dbSettings)
        {
            this.dbSettings = dbSettings;
        }

        /// <summary>
        /// Pit state per vehicle ID; written by the scoring timer and read by the telemetry timer,
        /// so every access takes the lock. A vehicle not yet seen counts as not in the pits.
        /// </summary>
        public class PitstopFlag
        {
            private readonly Dictionary<int, bool> mInPits = new Dictionary<int, bool>();

            public void SetInPits(int vehicleId, bool inPits)
            {
                lock (mInPits)
                {
                    mInPits[vehicleId] = inPits;
                }
            }

            public bool IsInPits(int vehicleId)
            {
                lock (mInPits)
                {
                    return mInPits.TryGetValue(vehicleId, out bool inPits) && inPits;
                }
            }
        }

        public void WriteTelemetryData(rF2TelemetryAdapted telemetryData, PitstopFlag pitstopFlag)
        {
            WriteRows(telemetryData.mVehiclesAdapted, "Telemetriedaten",
                "INSERT INTO telemetry (VehicleID, LapNumber, Fuel, InPits) VALUES (@id, @lap, @fuel, @inPits)",
                (parameters, vehicle) =>
                {
                    parameters.AddWithValue("@id", vehicle.mID);
                    parameters.AddWithValue("@lap", vehicle.mLapNumber);
                    parameters.AddWithValue("@fuel", vehicle.mFuel);
                    parameters.AddWithValue("@inPits", pitstopFlag.IsInPits(vehicle.mID));
                });
        }

        public void WriteVehicleScoringData(rF2ScoringAdapted scoringData, PitstopFlag pitstopFlag)
        {
            WriteRows(scoringData.mVehiclesAdapted, "Scoringdaten",
                "INSERT INTO vehicle_scoring (VehicleID, DriverName, VehicleName, Place, LapDist, BestLapTime, InPits) VALUES (@id, @driver, @vehicle, @place, @lapDist, @bestLap, @inPits)",
                (parameters, vehicle) =>
                {
                    pitstopFlag.SetInPits(vehicle.mID, vehicle.mInPits != 0);
                    parameters.AddWithValue("@id", vehicle.mID);
                    parameters.AddWithValue("@driver", vehicle.mDriverName);
                    parameters.AddWithValue("@vehicle", vehicle.mVehicleName);
                    parameters.AddWithValue("@place", vehicle.mPlace);
                    parameters.AddWithValue("@lapDist", vehicle.mLapDist);
                    parameters.AddWithValue("@bestLap", vehicle.mBestLapTime);
                    parameters.AddWithValue("@inPits", vehicle.mInPits != 0);
                });
        }

        /// <summary>
        /// Runs on the timer threads, so a database error is only printed: an exception there
        /// would end the process. A missing vehicle array writes nothing.
        /// </summary>
        private void WriteRows<T>(T[] vehicles, string dataName, string insertSql, Action<MySqlParameterCollection, T> setParameters)
        {
            if (vehicles == null) return;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(dbSettings.ConnectionStrings))
                {
                    connection.Open();
                    using (MySqlTransaction transaction = connection.BeginTransaction())
                    {
                        foreach (T vehicle in vehicles)
                        {
                            using (MySqlCommand command = new MySqlCommand(insertSql, connection, transaction))
                            {
                                setParameters(command.Parameters, vehicle);
                                command.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (MySqlException ex)
            {
                Console.WriteLine($"Fehler beim Schreiben der {dataName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Called on the hub's thread: the message is drawn on the window's UI thread, and dropped
        /// while the window has no handle yet; the window itself is only created by Program.
        /// </summary>
        public static void DoDaCircleOfDoom(rF2ScoringAdapted vehicleData)
        {
            CircleOfDoomView view = Application.OpenForms.OfType<CircleOfDoomView>().FirstOrDefault();
            if (view != null && view.IsHandleCreated)
            {
                view.BeginInvoke((Action)(() => view.DrawCircleOfDoom(vehicleData)));
            }
        }
    }
}
