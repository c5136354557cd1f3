/*
 * Tests Escaner's two JSON reports, inventory and health, built from hand-written WMI and
 * event-log rows. Each test points EQUIPO_WINDOWS at a folder of text files, either the sample
 * machine under stubs/Windows/equipo or a fresh folder made by EquipoDePrueba.Usar. It then calls
 * Escaner.InventarioJson or Escaner.SaludJson and checks fragments of the JSON text. The variable
 * is process-wide, so each test sets it right before its call. Events and the boot time are
 * generated relative to the current clock, so the time windows hold on any day.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DorvaTo.Pruebas
{
    public class EscanerPruebas
    {
        [Fact]
        public void InventarioDelEquipoDeMuestra()
        {
            // This is the sample machine kept in the repository. Raiz walks up from the test
            // binary's folder until it finds one that contains stubs.
            Environment.SetEnvironmentVariable("EQUIPO_WINDOWS", Path.Combine(EquipoDePrueba.Raiz(), "stubs", "Windows", "equipo"));
            string json = Escaner.InventarioJson();

            Assert.Contains("\"model\":\"MS-7D25\"", json);
            Assert.Contains("\"os\":\"Microsoft Windows 11 Pro\"", json);
            Assert.Contains("\"biosDate\":\"2023-05-15\"", json);
            // The resolution is written with the multiplication sign, not the letter x.
            Assert.Contains("\"display\":\"2560 × 1440\"", json);
            Assert.Contains("\"category\":\"cpu\",\"displayName\":\"12th Gen Intel(R) Core(TM) i5-12600K\"", json);
            Assert.Contains("\"category\":\"motherboard\",\"displayName\":\"Micro-Star International Co., Ltd. PRO Z690-A DDR4(MS-7D25)\"", json);
            // All memory modules are folded into one ram entry, whose name carries the total size
            // and the module count.
            Assert.Contains("\"category\":\"ram\",\"displayName\":\"32 GB en 2 módulos\"", json);
            Assert.Contains("{\"label\":\"Velocidad\",\"value\":\"3200 MHz\"},{\"label\":\"Referencia\",\"value\":\"CMK32GX4M2E3200C16\"},{\"label\":\"Ranura DIMM_A2\",\"value\":\"16 GB\"}", json);
            Assert.Contains("\"category\":\"gpu\",\"displayName\":\"NVIDIA GeForce RTX 3060\"", json);
            // The second graphics adapter is reported as a detail of the gpu entry, under the
            // label 'También detectada'.
            Assert.Contains("{\"label\":\"También detectada\",\"value\":\"Intel(R) UHD Graphics 770\"}", json);
            Assert.Contains("\"category\":\"storage\",\"displayName\":\"Samsung SSD 980 PRO 1TB\"", json);
            Assert.Contains("{\"label\":\"Tipo\",\"value\":\"SSD\"},{\"label\":\"Conexión\",\"value\":\"NVMe\"}", json);
            Assert.Contains("\"category\":\"audio\",\"displayName\":\"Realtek High Definition Audio\"", json);
            // Categories that the system cannot report, starting with psu, are listed under
            // notDetectable.
            Assert.Contains("\"notDetectable\":[{\"category\":\"psu\"", json);
        }

        [Fact]
        public void ReglasDelInventario()
        {
            // Sin Win32_Processor.txt, entre otros: esa clase va a readErrors y lo demás sale igual.
            EquipoDePrueba.Usar(
                "Win32_BaseBoard.txt", "Manufacturer=To Be Filled By O.E.M.\nProduct=To Be Filled By O.E.M.\n",
                "Win32_PhysicalMemory.txt", "Capacity=8589934592\nPartNumber=AAA\nSpeed=3200\nManufacturer=Uno\n\n" +
                                            "Capacity=8589934592\nPartNumber=BBB\nSpeed=3200\nManufacturer=Otro\n",
                "Win32_SoundDevice.txt", "Name=CABLE Input (VB-Audio Virtual Cable)\nManufacturer=VB-Audio Software\n\n" +
                                         "Name=Altavoces\nManufacturer=Alguien\n");
            string json = Escaner.InventarioJson();

            // Board rows whose Manufacturer and Product are the 'To Be Filled By O.E.M.'
            // placeholder yield no motherboard entry.
            Assert.DoesNotContain("\"category\":\"motherboard\"", json);
            // Two Capacity=8589934592 rows (8 GiB each) sum to 16 GB. Their PartNumber and
            // Manufacturer differ, so the name gains 'distintos' and verificationStatus is
            // 'probable'.
            Assert.Contains("\"displayName\":\"16 GB en 2 módulos distintos\",\"detected\":true,\"identificationMethod\":\"system_reported\",\"verificationStatus\":\"probable\"", json);
            // The virtual cable device is left out, and the other sound device becomes the audio
            // entry.
            Assert.Contains("\"category\":\"audio\",\"displayName\":\"Altavoces\"", json);
            Assert.DoesNotContain("CABLE Input", json);
            // Win32_Processor.txt is missing, so the stub searcher turns the IOException into
            // 'Clase no válida: Win32_Processor'. The scanner records that source and message as a
            // read error.
            Assert.Contains("{\"source\":\"Win32_Processor\",\"message\":\"Clase no válida: Win32_Processor\"}", json);
        }

        /// <summary>
        /// Formats a UTC time as a DMTF string with a +000 offset, so the stub converter reads it
        /// back as the same instant, converted to local time.
        /// </summary>
        private static string Dmtf(DateTime utc)
        {
            return utc.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
        }

        /// <summary>
        /// Builds one event block for Eventos-System.txt. TimeCreated is now minus diasAtras days
        /// in round-trip 'o' format, which the stub parses with RoundtripKind. The trailing blank
        /// line closes the block.
        /// </summary>
        private static string Suceso(int id, double diasAtras, string mensaje)
        {
            return "Id=" + id + "\nTimeCreated=" + DateTime.UtcNow.AddDays(-diasAtras).ToString("o") +
                   "\nProviderName=Proveedor" + id + "\nMessage=" + mensaje + "\n\n";
        }

        [Fact]
        public void SaludDelEquipo()
        {
            // The rows are three System events at 10, 2 and 1 days back and two disks whose
            // reliability counters are listed in the opposite DeviceId order. There is also one
            // fixed volume, one device with a nonzero error code, six hotfixes in shuffled order
            // and a boot 90 minutes ago.
            EquipoDePrueba.Usar(
                "Eventos-System.txt", Suceso(6008, 10, "Apagado inesperado") + Suceso(41, 2, "Reinicio sin apagar\\nSegunda línea") +
                                      Suceso(1001, 1, "Comprobación de errores"),
                "MSFT_PhysicalDisk.txt", "DeviceId=0\nFriendlyName=Disco Cero\nHealthStatus=1\nOperationalStatus=2\n\n" +
                                         "DeviceId=1\nFriendlyName=Disco Uno\nHealthStatus=0\nOperationalStatus=2\n",
                "MSFT_StorageReliabilityCounter.txt", "DeviceId=1\nTemperature=38\nPowerOnHours=1200\nWear=4\nReadErrorsTotal=0\nWriteErrorsTotal=2\n\n" +
                                                      "DeviceId=0\nTemperature=45\nPowerOnHours=9000\nWear=20\nReadErrorsTotal=1\nWriteErrorsTotal=0\n",
                "Win32_LogicalDisk.txt", "DeviceID=C:\nDriveType=3\nSize=214748364800\nFreeSpace=53687091200\n",
                "Win32_PnPEntity.txt", "Name=Bien\nConfigManagerErrorCode=0\n\nName=Roto\nConfigManagerErrorCode=28\nPNPClass=USB\n",
                "Win32_QuickFixEngineering.txt", "HotFixID=KB1\nInstalledOn=1/5/2026\n\nHotFixID=KB6\nInstalledOn=6/5/2026\n\n" +
                                                 "HotFixID=KB3\nInstalledOn=3/5/2026\n\nHotFixID=KB2\nInstalledOn=2/5/2026\n\n" +
                                                 "HotFixID=KB5\nInstalledOn=5/5/2026\n\nHotFixID=KB4\nInstalledOn=4/5/2026\n",
                "Win32_OperatingSystem.txt", "LastBootUpTime=" + Dmtf(DateTime.UtcNow.AddMinutes(-90)) + "\n");
            string json = Escaner.SaludJson();

            // 90 minutes since LastBootUpTime gives 1.5 hours.
            Assert.Contains("\"uptimeHours\":1.5,", json);
            // Events come newest first: 1001 (1 day ago), then 41 (2 days ago), then 6008 (10 days
            // ago).
            Assert.Equal(new[] { "1001", "41", "6008" }, Ids(json));
            // The stub turns the literal \n into a real line break, and the summary keeps only the
            // first line of the message.
            Assert.Contains("\"provider\":\"Proveedor41\",\"summary\":\"Reinicio sin apagar\"}", json);
            // HealthStatus 1 reads as 'aviso' and 0 as 'sano'. Disco Cero gets the counters of the
            // second counter row, which has DeviceId 0, so disks and counters are paired by
            // DeviceId, not by position.
            Assert.Contains("{\"model\":\"Disco Cero\",\"health\":\"aviso\",\"operational\":\"2\",\"temperatureC\":45,\"powerOnHours\":9000,\"wearPercent\":20,\"readErrors\":1,\"writeErrors\":0}", json);
            Assert.Contains("{\"model\":\"Disco Uno\",\"health\":\"sano\",\"operational\":\"2\",\"temperatureC\":38,\"powerOnHours\":1200,\"wearPercent\":4,\"readErrors\":0,\"writeErrors\":2}", json);
            // 214748364800 bytes is 200 GiB and 53687091200 bytes is 50 GiB, so freePercent is
            // 50/200 = 25.
            Assert.Contains("\"volumes\":[{\"drive\":\"C:\",\"totalGb\":200,\"freeGb\":50,\"freePercent\":25}]", json);
            // Only the device whose ConfigManagerErrorCode is not 0 is listed, with its PNPClass
            // as class.
            Assert.Contains("\"problemDevices\":[{\"name\":\"Roto\",\"code\":28,\"class\":\"USB\"}]", json);
            // InstalledOn is read as month/day/year, so 6/5/2026 becomes 2026-06-05. The list runs
            // newest first and stops at five, so KB1 is dropped.
            Assert.Contains("\"updates\":[{\"id\":\"KB6\",\"at\":\"2026-06-05\"},{\"id\":\"KB5\",\"at\":\"2026-05-05\"},{\"id\":\"KB4\",\"at\":\"2026-04-05\"}," +
                            "{\"id\":\"KB3\",\"at\":\"2026-03-05\"},{\"id\":\"KB2\",\"at\":\"2026-02-05\"}]", json);
        }

        [Fact]
        public void ReglasDeLaSalud()
        {
            // The edge cases are an unrequested event id (7036), an event 31 days old, a disk with
            // no matching counter and HealthStatus 7, a type-5 drive, a zero-size fixed drive and
            // a hotfix without a date.
            EquipoDePrueba.Usar(
                "Eventos-System.txt", Suceso(7036, 1, "Otro suceso") + Suceso(41, 31, "Demasiado antiguo") + Suceso(41, 3, "Dentro"),
                "MSFT_PhysicalDisk.txt", "DeviceId=3\nFriendlyName=Sin contador\nHealthStatus=7\n",
                "MSFT_StorageReliabilityCounter.txt", "DeviceId=30\nTemperature=40\n",
                "Win32_LogicalDisk.txt", "DeviceID=D:\nDriveType=5\nSize=1000\nFreeSpace=0\n\nDeviceID=E:\nDriveType=3\nSize=0\n",
                "Win32_QuickFixEngineering.txt", "HotFixID=KBSIN\n\nHotFixID=KB1\nInstalledOn=1/5/2026\n");
            string json = Escaner.SaludJson();

            // Of the three events only the 3-day-old 41 remains: 7036 is not kept, and the 41 from
            // 31 days ago falls outside the window.
            Assert.Equal(new[] { "41" }, Ids(json));
            Assert.Contains("\"summary\":\"Dentro\"", json);
            // No counter row has DeviceId 3, so every counter field is null. HealthStatus 7 reads
            // 'desconocido', and operational is null because the row has no OperationalStatus.
            Assert.Contains("{\"model\":\"Sin contador\",\"health\":\"desconocido\",\"operational\":null,\"temperatureC\":null,\"powerOnHours\":null,\"wearPercent\":null,\"readErrors\":null,\"writeErrors\":null}", json);
            // Both D: (DriveType 5) and E: (Size 0) are left out of the volumes.
            Assert.Contains("\"volumes\":[]", json);
            // A hotfix without InstalledOn is kept with at set to null and placed after the dated
            // ones.
            Assert.Contains("\"updates\":[{\"id\":\"KB1\",\"at\":\"2026-01-05\"},{\"id\":\"KBSIN\",\"at\":null}]", json);
        }

        // Los ids de los sucesos, en su orden (los de las actualizaciones son texto, no números).
        private static string[] Ids(string json)
        {
            // For example, "id":1001, matches, while "id":"KB6" does not, because a digit must
            // follow the colon directly.
            MatchCollection ids = Regex.Matches(json, "\"id\":(\\d+),");
            var lista = new string[ids.Count];
            for (int i = 0; i < ids.Count; i++) lista[i] = ids[i].Groups[1].Value;
            return lista;
        }
    }
}
