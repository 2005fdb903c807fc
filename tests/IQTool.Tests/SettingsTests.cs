/*
 * Tests check that IQSettings survive a save and load through its XML file, that IQConnection
 * equality and Clone follow the active interface, and that IQLogger writes its lines to a log file
 * under IQSettings.userPath.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace IQTool.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBack()
        {
            // Distinct values go into each nested settings object, so the round trip shows that
            // each one was written and read back.
            IQSettings settings = new IQSettings { ConnectBySerialNumber = true, SerialNumberToConnect = 1234567 };
            settings.Connection = new IQConnection { IQCommType = IQCommIfaceType.Ethernet, iqIPEndPoint = new IPEndPoint(IPAddress.Loopback, 10002) };
            settings.CommSettings.CommTimeoutMS = 321;
            settings.CommSettings.SendRetry = 5;
            settings.ComportSettings.InterbyteTimeoutMS = 77;
            settings.ComportSettings.ConnectInterbyteTimeoutMS = 88;
            settings.SaveToXmlFile();

            IQSettings loaded = IQSettings.LoadFromXmlFile();
            // The overloaded == operator compares the connections, so equality follows the rules
            // tested in ConnectionsCompareTheFieldsOfTheirInterface.
            Assert.True(loaded.Connection == settings.Connection);
            Assert.True(loaded.ConnectBySerialNumber);
            Assert.Equal(1234567UL, loaded.SerialNumberToConnect);
            Assert.Equal(321, loaded.CommSettings.CommTimeoutMS);
            Assert.Equal(5, loaded.CommSettings.SendRetry);
            Assert.Equal(77, loaded.ComportSettings.InterbyteTimeoutMS);
            Assert.Equal(88, loaded.ComportSettings.ConnectInterbyteTimeoutMS);
        }

        [Fact]
        public void ConnectionsCompareTheFieldsOfTheirInterface()
        {
            // iqIP differs, but only the comport counts for this connection's interface type, so
            // the first comparison is equal and a different comport is not.
            IQConnection com3 = new IQConnection { Comport = "COM3", iqIP = "10.0.0.1" };
            Assert.True(com3 == new IQConnection { Comport = "COM3" });
            Assert.False(com3 == new IQConnection { Comport = "COM4" });
            IQConnection eth = new IQConnection { IQCommType = IQCommIfaceType.Ethernet, iqIPEndPoint = new IPEndPoint(IPAddress.Loopback, 10001) };
            // Changing the copy's port makes it differ while eth keeps 10001, which shows that
            // Clone gives the copy its own endpoint.
            IQConnection copy = (IQConnection)eth.Clone();
            Assert.True(copy == eth);
            copy.iqPort = 10002;
            Assert.True(copy != eth);
            Assert.Equal(10001, eth.iqIPEndPoint.Port);
        }

        [Fact]
        public void LoggerSavesItsLines()
        {
            IQLogger logger = new IQLogger();
            logger.logString("first line");
            logger.logString("second line");
            logger.saveToFile();
            // saveToFile names the file log_*.txt under userPath. The test reads the first match
            // and deletes it afterwards.
            string saved = Directory.GetFiles(IQSettings.userPath, "log_*.txt")[0];
            string text = File.ReadAllText(saved);
            Assert.Contains("first line", text);
            Assert.Contains("second line", text);
            File.Delete(saved);
        }
    }
}
