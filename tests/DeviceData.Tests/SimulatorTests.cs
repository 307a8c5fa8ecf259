/*
 * Tests the simulator's session file. WriteToSimulator stores the current configuration as
 * CIPObject elements with indexed items and a hex data buffer, and UploadConfigObject reads the
 * values back into a config object. DeviceConfigXmlPersist keeps attributes that share a name
 * apart by their id. Upload returns false and logs an error when the file or the object is
 * missing. Each test starts without a session file, because TestBase deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TELVEVIO.SWS.CIPFactory;
using TELVEVIO.SWS.Device.Configurations;
using TELVEVIO.SWS.Device.DataManager.Simulator;
using Xunit;

namespace TELVEVIO.SWS.Device.DataManager.Tests
{
    /// <summary>
    /// Writing to and uploading from the simulator's session file.
    /// </summary>
    public class SimulatorTests : TestBase
    {
        [Fact]
        public void WriteToSimulatorWritesTheCurrentConfigurationAndUploadReadsItBack()
        {
            // Reloads the saved configured data, then puts relay 2 in slot 3 and device 22 on node
            // 1 of link 2 of slot 1.
            var data = NewData(content: NewConfiguredData().Save());
            AddRelay(data, 3, 2);
            AddDevice(data, 1, 2, 1, 22);

            data.Simulator.WriteToSimulator();

            var configuration = XDocument.Load(DeviceSimulator.SessionFilePath).Descendants("CIPObject").First();
            Assert.Equal("0x0004", configuration.Attribute("ClassCode").Value);
            Assert.Equal("0x0065", configuration.Attribute("InstanceId").Value);
            Assert.Equal("2", configuration.Attribute("MajorRev").Value);
            Assert.Equal("0", configuration.Attribute("MinorRev").Value);
            var deviceIds = configuration.Element("InstanceAttributes").Element("DeviceId");
            Assert.Equal(390, deviceIds.Elements("Item").Count());
            // The item at index 3 holds 2, the id of the relay added to slot 3.
            Assert.Equal("2", deviceIds.Elements("Item").Single(i => i.Attribute("Index").Value == "3").Value);
            Assert.StartsWith("050102000000", deviceIds.Attribute("DataBuffer").Value);

            var uploaded = data.CreateConfigObject("00040065");
            Assert.True(data.Simulator.UploadConfigObject(uploaded));
            // The expected ids 2, 21 and 22 match relay 2 and devices 21 and 22 added above.
            Assert.Equal("2", uploaded.GetValue("00040065/DeviceId/ARRAY/2BYTE"));
            Assert.Equal("21", uploaded.GetValue("00040065/DeviceId/ARRAY/7BYTE"));
            Assert.Equal("22", uploaded.GetValue("00040065/DeviceId/ARRAY/38BYTE"));
        }

        [Fact]
        public void AttributesSharingANameAreWrittenEachWithItsIdAndReadBack()
        {
            // Both attributes are named "Data" and differ only in id (3 and 4) and element type,
            // so their paths end in BYTE or UINT.
            Func<CIPObject> newObject = () => new CIPObject(4, 0x65, new CIPAttribute(3, "Data", new CIPArrayType("BYTE", 1, 1)), new CIPAttribute(4, "Data", new CIPArrayType("UINT", 2, 1)));
            var written = newObject();
            written.SetValue("00040065/Data/ARRAY/0BYTE", "7");
            written.SetValue("00040065/Data/ARRAY/0UINT", "300");
            var configuration = new DeviceConfiguration();
            configuration.AddConfigObject(written);
            // Writes straight to the session file, with no DeviceData involved.
            new DeviceConfigXmlPersist(DeviceSimulator.SessionFilePath).WriteAllConfigObjects(configuration);

            // A fresh object shows that the values come from the file.
            var read = newObject();
            Assert.True(new DeviceConfigXmlPersist(DeviceSimulator.SessionFilePath).ReadConfigObjects(read));

            Assert.Equal("7", read.GetValue("00040065/Data/ARRAY/0BYTE"));
            Assert.Equal("300", read.GetValue("00040065/Data/ARRAY/0UINT"));
        }

        [Fact]
        public void UploadConfigObjectFailsWithoutTheFileOrTheObject()
        {
            var data = NewConfiguredData();
            var configObject = data.CreateConfigObject("00040065");

            // Fails because no session file exists yet.
            Assert.False(data.Simulator.UploadConfigObject(configObject));
            // The file now exists but holds no configuration objects, so the upload fails again.
            File.WriteAllText(DeviceSimulator.SessionFilePath, "<Sessions><Device><ConfigurationObjects /></Device></Sessions>");
            Assert.False(data.Simulator.UploadConfigObject(configObject));

            // Each failed upload logs the same error once, giving two matching entries.
            Assert.Equal(2, Log.Count(l => l.StartsWith("DblLogError DeviceSimulator.UploadConfigObject:62 | Failed to upload the configure object 00040065")));
        }
    }
}
