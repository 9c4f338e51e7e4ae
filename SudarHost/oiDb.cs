/*
 * Stores device calibration results in a SQL Server database. The constructor reads a connection
 * string, and each method opens its own connection with it. postCalibration looks the device up by
 * serial through findDevice, calls createDevice when no row exists, and then inserts a cal row
 * linked to that device's id. createDevice reads the new row back through findDevice so that the
 * returned struct carries the id, which its insert does not supply.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.IO;

using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace SudarHost
{
    public class  oiDb
    {
        string connectionString = "";
        public oiDb()
        {
            // Only the first line is read, and the relative path resolves against the process's
            // current working directory.
            using (StreamReader sr = new StreamReader("connectionString.txt"))
            {
                connectionString = sr.ReadLine();
            }
        }


        public struct Tdevice
        {
            public int id;
            public string serial;
            public DateTime dob;
            public string model;
        }

        public bool findDevice(string serial, out Tdevice d)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                // d is set before querying, so a false return hands callers a default struct with
                // id 0 and null strings.
                d = new Tdevice();
                // When several Device rows share a serial, ordering by dob descending makes the
                // newest one the match.
                SqlCommand cmd = new SqlCommand("SELECT id, serial, dob, model from dbo.Device WHERE serial=@Serial ORDER BY dob DESC", cn);
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar, 100).Value = serial;
                cn.Open();
                SqlDataReader reader = cmd.ExecuteReader();			// Data is accessible through the DataReader object here.
                // The body returns on the first row, so this loop acts as an if and reads only the
                // newest row.
                while (reader.Read())
                {
                    d.id = Convert.ToInt32(reader[0]);
                    d.serial = Convert.ToString(reader[1]);
                    d.dob = Convert.ToDateTime(reader[2]);
                    d.model = Convert.ToString(reader[3]);
                    reader.Close();
                    return true;
                }
                reader.Close();
                return false;
            }
        }

        public struct Tcalibration
        {
            public double high;
            public double low;
            public double tone;
            public double refLevel;
        }

        public void postCalibration(string serial, string model, Tcalibration cal)
        {
            Tdevice d;
            // After this step d always holds a device id, either found or newly created.
            if (!findDevice(serial, out d))
            {
                d = createDevice(serial, model);
            }
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                string qString = string.Format("INSERT dbo.cal(dev_id, low, high, tone, reflevel, serial ,date, model) VALUES (@dev_id, @low, @high, @tone, @reflevel, @serial, @date, @model)");
                SqlCommand cmd = new SqlCommand(qString, cn);
                // The timestamp is the host's local time.
                cmd.Parameters.Add("@date", SqlDbType.DateTime).Value = DateTime.Now;
                cmd.Parameters.Add("@dev_id", SqlDbType.Int).Value = d.id;
                cmd.Parameters.Add("@low", SqlDbType.Float).Value = cal.low;
                cmd.Parameters.Add("@high", SqlDbType.Float).Value = cal.high;
                cmd.Parameters.Add("@tone", SqlDbType.Float).Value = cal.tone;
                cmd.Parameters.Add("@reflevel", SqlDbType.Float).Value = cal.refLevel;
                // The serial and model are stored again on the cal row, alongside the dev_id link.
                cmd.Parameters.Add("@serial", SqlDbType.NVarChar).Value = serial;
                cmd.Parameters.Add("@model", SqlDbType.NVarChar).Value = model;

                cn.Open();
                int rc = cmd.ExecuteNonQuery();
                cn.Close();

            }
        }

        public Tdevice createDevice(string serial, string model)
        {
            using (SqlConnection cn = new SqlConnection(connectionString))
            {
                Tdevice device;

                string qString = string.Format("INSERT dbo.Device (dob, serial, model) VALUES (@Date, @Serial, @Model)");
                SqlCommand cmd = new SqlCommand(qString, cn);
                cmd.Parameters.Add("@Date", SqlDbType.DateTime).Value = DateTime.Now;
                cmd.Parameters.Add("@Serial", SqlDbType.VarChar, 100).Value = serial;
                cmd.Parameters.Add("@Model", SqlDbType.VarChar, 100).Value = model;
                cn.Open();
                int rc = cmd.ExecuteNonQuery();
                cn.Close();

                // Reading back fills in the id. Because of the dob ordering, the just-inserted row
                // normally wins over older rows with the same serial.
                if (!findDevice(serial, out device))
                {
                    throw new Exception("Failed to cerate device entr in oi db");
                }
                return device;
                
            }
        }


    }
}
