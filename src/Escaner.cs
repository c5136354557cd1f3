/*
 * Reads this Windows machine's hardware and health through WMI/CIM queries, the registry and the
 * System event log, and turns each result into a JSON string. InventarioJson builds at most one
 * component entry per category (cpu, motherboard, ram, gpu, storage, audio) plus a map of system
 * facts. SaludJson gathers recent crash events, per-disk reliability counters, volume space,
 * failing devices, recent patches and uptime. Both read through Cim, which catches a failed query
 * and records it in the shared errores list, and through Prop/PropNum, which turn missing or
 * unreadable properties into null or 0. Each entry point replaces errores before its first query
 * and emits it as readErrors, so that list holds only its own run's failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Win32;

namespace DorvaTo
{
    // EL ESCÁNER
    //
    // Esto es lo que se lee de este ordenador a través del sistema operativo:
    //   - Win32_ComputerSystem / Win32_OperatingSystem  -> el modelo de la caja
    //   - Win32_Processor                               -> los núcleos
    //   - Win32_PhysicalMemory                          -> cada módulo de RAM
    //   - Win32_VideoController + el registro de Windows -> la gráfica y su VRAM
    //   - Win32_DiskDrive / Win32_LogicalDisk           -> los discos y el espacio libre
    //   - StorageReliabilityCounter                     -> la salud de cada disco
    //   - el registro de eventos de Windows             -> apagones inesperados y pantallazos
    //   - Win32_PnPEntity con error                     -> dispositivos que no funcionan
    //   - Win32_QuickFixEngineering                     -> hace cuánto no se actualiza

    internal static class Escaner
    {
        internal const string Build = "1.5.0";
        internal const int SchemaVersion = 2;

        /// <summary>
        /// Shared by both entry points: Cim appends to it, and InventarioJson and SaludJson each
        /// replace it with a fresh list before their first query and place it in their output as
        /// readErrors.
        /// </summary>
        static List<object> errores = new List<object>();

        // WMI/CIM falla a veces: una clase concreta en un equipo corporativo con
        // permisos raros, o el servicio WMI reiniciándose. Un fallo en una clase no
        // puede tumbar el inventario entero: devuelve lo que haya y apunta el error.
        static List<ManagementBaseObject> Cim(string clase)
        {
            // Defaults to the standard root\cimv2 namespace; the storage classes pass their own
            // namespace through the two-argument overload.
            return Cim(clase, @"root\cimv2");
        }

        static List<ManagementBaseObject> Cim(string clase, string espacio)
        {
            var filas = new List<ManagementBaseObject>();
            try
            {
                // The local machine's namespace: for example espacio root\cimv2 gives
                // \\.\root\cimv2.
                var scope = new ManagementScope(@"\\.\" + espacio);
                var consulta = new ObjectQuery("SELECT * FROM " + clase);
                using (var buscador = new ManagementObjectSearcher(scope, consulta))
                {
                    foreach (ManagementBaseObject fila in buscador.Get())
                        filas.Add(fila);
                }
            }
            catch (Exception e)
            {
                // Rows already added before the exception stay in filas, so a query that fails
                // midway still returns a partial list along with the recorded error.
                errores.Add(new Mapa { { "source", clase }, { "message", e.Message } });
            }
            return filas;
        }

        // Un valor de WMI como texto: null si la propiedad falta o viene vacía.
        static string Prop(ManagementBaseObject fila, string nombre)
        {
            try
            {
                object v = fila[nombre];
                // An empty property comes back as an empty string after trimming, not null;
                // callers that must treat blanks as absent pass the result through ValorUtil or
                // check IsNullOrEmpty.
                return v == null ? null : v.ToString().Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Numeric read with 0 as the answer for a missing property, a null value or anything
        /// Convert.ToUInt64 rejects (such as a negative number), so callers cannot tell a real zero
        /// from an absent value.
        /// </summary>
        static ulong PropNum(ManagementBaseObject fila, string nombre)
        {
            try
            {
                object v = fila[nombre];
                if (v == null) return 0;
                return Convert.ToUInt64(v, CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        // "To Be Filled By O.E.M.", "Default string", "o e m": lo que los fabricantes
        // de placas ponen para no comprometerse. No es null, pero no dice nada.
        static List<string> Rellenos = new List<string>(new string[] {
            "to be filled by o.e.m.", "to be filled by oem", "default string",
            "system manufacturer", "system product name", "system version",
            "x.x", "n/a", "na", "none", "unknown", "not applicable",
            "not specified", "oem", "o.e.m.", "-1", "0",
            "chassis manufacture", "invalid"
        });

        /// <summary>
        /// Turns placeholder text into null. Example: "  Default String " is trimmed, lowercased to
        /// "default string", found in Rellenos, and returns null; a real manufacturer name is
        /// returned trimmed with its original case.
        /// </summary>
        static string ValorUtil(string valor)
        {
            if (valor == null) return null;
            string t = valor.Trim();
            if (t.Length == 0) return null;
            if (Rellenos.Contains(t.ToLowerInvariant())) return null;
            return t;
        }

        /// <summary>
        /// One label/value pair of a component's specifications list.
        /// </summary>
        static Mapa Spec(string label, string value)
        {
            return new Mapa { { "label", label }, { "value", value } };
        }

        static Mapa Pieza(string categoria, string nombre, string fabricante,
                          string modelo, string certeza, List<object> specs, string razonHueco)
        {
            // The id is "scan-" plus the category, so it stays unique only while each category is
            // added once per inventory, which InventarioJson does.
            var p = new Mapa
            {
                { "id", "scan-" + categoria },
                { "category", categoria },
                { "displayName", nombre },
                { "detected", true },
                { "identificationMethod", "system_reported" },
                { "verificationStatus", certeza },
                { "specifications", specs },
                { "source", "DorvaTo (Windows)" },
                { "lastUpdated", DateTime.Now.ToString("o") },
                { "userConfirmed", false }
            };
            // The optional keys are left out entirely rather than written as null when their value
            // is null or empty.
            if (!string.IsNullOrEmpty(fabricante)) p["manufacturer"] = fabricante;
            if (!string.IsNullOrEmpty(modelo)) p["model"] = modelo;
            if (!string.IsNullOrEmpty(razonHueco)) p["missingReason"] = razonHueco;
            return p;
        }

        static int Gb(ulong bytes)
        {
            // Rounds to the nearest whole GiB (1073741824 = 2^30 bytes): 17179869184 bytes gives
            // 16, and 8053063680 bytes (7.5 GiB) rounds to 8.
            return (int)Math.Round(bytes / 1073741824.0);
        }

        // ---------- el inventario ----------

        internal static string InventarioJson()
        {
            // Must come before any Cim call so that readErrors in this output does not carry
            // failures from an earlier run.
            errores = new List<object>();
            var piezas = new List<object>();

            var sistema = new Mapa();
            var equipos = Cim("Win32_ComputerSystem");
            if (equipos.Count > 0)
            {
                sistema["manufacturer"] = Prop(equipos[0], "Manufacturer");
                sistema["model"] = Prop(equipos[0], "Model");
                // PCSystemType 2 = portátil; lo demás cuenta como sobremesa.
                sistema["formFactor"] = PropNum(equipos[0], "PCSystemType") == 2 ? "laptop" : "desktop";
            }

            var os = Cim("Win32_OperatingSystem");
            if (os.Count > 0)
            {
                sistema["os"] = Prop(os[0], "Caption");
                sistema["osVersion"] = Prop(os[0], "Version");
                sistema["architecture"] = Prop(os[0], "OSArchitecture");
            }

            // BIOS vendor and version are kept in locals because the motherboard section below
            // also uses them, so this read must stay ahead of it.
            var bios = Cim("Win32_BIOS");
            string biosVendor = null, biosVersion = null;
            if (bios.Count > 0)
            {
                biosVendor = Prop(bios[0], "Manufacturer");
                biosVersion = Prop(bios[0], "SMBIOSBIOSVersion");
                sistema["biosVendor"] = biosVendor;
                sistema["biosVersion"] = biosVersion;
                string fecha = Prop(bios[0], "ReleaseDate");
                if (!string.IsNullOrEmpty(fecha))
                {
                    // ReleaseDate is a CIM datetime string; if it cannot be converted, biosDate is
                    // simply left out of the system map.
                    try { sistema["biosDate"] = ManagementDateTimeConverter.ToDateTime(fecha).ToString("yyyy-MM-dd"); }
                    catch { }
                }
            }

            // ---------- procesador ----------
            var cpus = Cim("Win32_Processor");
            if (cpus.Count > 0)
            {
                // Only the first processor row is described.
                ManagementBaseObject cpu = cpus[0];
                var specs = new List<object>();
                string sock = Prop(cpu, "SocketDesignation") ?? string.Empty;
                // Windows devuelve en este campo lo que le da la gana: "U3E1", "LGA1700"
                // (sin espacio), "J4XXX". Solo lo que tiene forma de zócalo cuenta.
                if (Regex.IsMatch(
                        sock, @"^(LGA\s?\d{3,4}|FCLGA\d{3,4}|AM[1-9]\+?|sTRX4|sWRX8|TR4|FM2\+?|SP[1-9])$"))
                    specs.Add(Spec("Zócalo", sock));
                // Example: 8 cores and 16 logical processors give "8 / 16 hilos"; missing counts
                // show as 0.
                specs.Add(Spec("Núcleos", string.Format(CultureInfo.InvariantCulture,
                    "{0} / {1} hilos",
                    PropNum(cpu, "NumberOfCores"), PropNum(cpu, "NumberOfLogicalProcessors"))));
                specs.Add(Spec("Frecuencia base", PropNum(cpu, "MaxClockSpeed") + " MHz"));
                // The name serves as both displayName and model; "Procesador" is used only when
                // WMI gives no name.
                string nombreCpu = (Prop(cpu, "Name") ?? "Procesador").Trim();
                piezas.Add(Pieza("cpu", nombreCpu, Prop(cpu, "Manufacturer"), nombreCpu,
                    "confirmed", specs, null));
            }

            // ---------- placa base ----------
            var boards = Cim("Win32_BaseBoard");
            if (boards.Count > 0)
            {
                ManagementBaseObject board = boards[0];
                // A placeholder or empty product name drops the whole motherboard entry, since the
                // model is the only identifying value it would carry.
                string modeloPlaca = ValorUtil(Prop(board, "Product"));
                if (modeloPlaca != null)
                {
                    string fabPlaca = ValorUtil(Prop(board, "Manufacturer"));
                    var specs = new List<object>();
                    string rev = ValorUtil(Prop(board, "Version"));
                    if (rev != null) specs.Add(Spec("Revisión", rev));
                    if (!string.IsNullOrEmpty(biosVersion))
                        specs.Add(Spec("BIOS", ((biosVendor ?? "") + " " + biosVersion).Trim()));
                    piezas.Add(Pieza("motherboard", ((fabPlaca ?? "") + " " + modeloPlaca).Trim(),
                        fabPlaca, modeloPlaca, "confirmed", specs, null));
                }
            }

            // ---------- memoria ----------
            // Se registran los módulos uno por uno y también la suma.
            var modulos = Cim("Win32_PhysicalMemory");
            if (modulos.Count > 0)
            {
                ulong totalBytes = 0;
                var referencias = new List<string>();
                var velocidades = new List<ulong>();
                foreach (ManagementBaseObject m in modulos)
                {
                    // Capacity, part numbers and speeds are collected in one pass; duplicates are
                    // skipped so the lists hold distinct values only.
                    totalBytes += PropNum(m, "Capacity");

                    string partNumber = (Prop(m, "PartNumber") ?? string.Empty).Trim();
                    if (partNumber.Length > 0 && !referencias.Contains(partNumber))
                        referencias.Add(partNumber);

                    ulong velocidad = PropNum(m, "Speed");
                    if (velocidad > 0 && !velocidades.Contains(velocidad))
                        velocidades.Add(velocidad);
                }

                int totalGb = Gb(totalBytes);
                // Modules count as identical when there is at most one distinct part number and at
                // most one distinct nonzero speed, so modules reporting neither also count as
                // identical.
                bool identicos = referencias.Count <= 1 && velocidades.Count <= 1;

                var specs = new List<object>();
                specs.Add(Spec("Capacidad total", totalGb + " GB"));
                specs.Add(Spec("Módulos", modulos.Count.ToString(CultureInfo.InvariantCulture)));
                if (velocidades.Count == 1)
                    specs.Add(Spec("Velocidad", velocidades[0] + " MHz"));
                else if (velocidades.Count > 1)
                {
                    // Example: speeds 3200 and 2666 are sorted and joined as "2666 y 3200 MHz".
                    velocidades.Sort();
                    specs.Add(Spec("Velocidad", string.Join(" y ", velocidades) + " MHz"));
                }
                if (referencias.Count == 1)
                    specs.Add(Spec("Referencia", referencias[0]));
                else if (referencias.Count > 1)
                {
                    specs.Add(Spec("Referencias", string.Join(" + ", referencias)));
                    specs.Add(Spec("Módulos iguales", "No: hay referencias distintas"));
                }
                // One spec per module; a module with no DeviceLocator gets the label "Ranura "
                // with nothing after it.
                foreach (ManagementBaseObject m in modulos)
                    specs.Add(Spec("Ranura " + Prop(m, "DeviceLocator"),
                        Gb(PropNum(m, "Capacity")) + " GB"));

                // Example: two 8 GiB modules with the same part number give "16 GB en 2 módulos",
                // the first module's manufacturer, the part number as model and "confirmed"; with
                // two part numbers the name becomes "… módulos distintos", manufacturer and model
                // are omitted, and certainty is "probable".
                string descRam = identicos
                    ? string.Format(CultureInfo.InvariantCulture, "{0} GB en {1} módulos", totalGb, modulos.Count)
                    : string.Format(CultureInfo.InvariantCulture, "{0} GB en {1} módulos distintos", totalGb, modulos.Count);
                piezas.Add(Pieza("ram", descRam,
                    identicos ? ((Prop(modulos[0], "Manufacturer") ?? string.Empty).Trim()) : null,
                    referencias.Count == 1 ? referencias[0] : null,
                    referencias.Count == 1 ? "confirmed" : "probable",
                    specs, null));
            }

            // ---------- gráfica ----------
            var videos = new List<ManagementBaseObject>();
            foreach (ManagementBaseObject v in Cim("Win32_VideoController"))
            {
                // Controllers without a name are dropped here, so neither the GPU choice nor the
                // display resolution below considers them.
                if (!string.IsNullOrEmpty(Prop(v, "Name"))) videos.Add(v);
            }

            if (videos.Count > 0)
            {
                // La memoria de vídeo no se toma de Win32_VideoController: se lee
                // del registro de la pantalla (HardwareInformation.qwMemorySize).
                videos.Sort((a, b) => PrioridadGrafica(a).CompareTo(PrioridadGrafica(b)));
                ManagementBaseObject gpu = videos[0];
                string nombreGpu = Prop(gpu, "Name");

                var specs = new List<object>();
                specs.Add(Spec("Controlador", Prop(gpu, "DriverVersion")));
                if (videos.Count > 1)
                {
                    var otras = new List<string>();
                    foreach (ManagementBaseObject v in videos)
                    {
                        string otra = Prop(v, "Name");
                        // Lists the other adapters by distinct name; a second card with the same
                        // name as the chosen one is not repeated.
                        if (otra != nombreGpu && !otras.Contains(otra)) otras.Add(otra);
                    }
                    if (otras.Count > 0) specs.Add(Spec("También detectada", string.Join(", ", otras)));
                }

                // VRAM is looked up by exact driver description, so a name mismatch leaves the
                // Memoria spec out rather than showing 0 GB.
                ulong vramBytes = MemoriaDeGrafica(nombreGpu);
                if (vramBytes > 0)
                    specs.Add(Spec("Memoria", Gb(vramBytes) + " GB"));

                // Added whenever more than one named controller exists; the text in parentheses is
                // fixed.
                if (videos.Count > 1)
                    specs.Add(Spec("Adaptadores", videos.Count + " (integrada y dedicada)"));

                piezas.Add(Pieza("gpu", nombreGpu, Prop(gpu, "AdapterCompatibility"), nombreGpu,
                    "confirmed", specs,
                    "Windows redondea la memoria de la gráfica y no dice su longitud. Para saber si cabe otra hace falta medir la caja."));
            }

            // ---------- disco ----------
            var discos = Cim("Win32_DiskDrive");
            var storage = Cim("MSFT_PhysicalDisk", @"root\microsoft\windows\storage");
            if (discos.Count > 0)
            {
                // El más grande: delante puede haber unidades USB pequeñas.
                ManagementBaseObject disco = discos[0];
                foreach (ManagementBaseObject d in discos)
                {
                    // Strict comparison keeps the earliest disk when sizes tie.
                    if (PropNum(d, "Size") > PropNum(disco, "Size")) disco = d;
                }
                string nombreDisco = (Prop(disco, "Model") ?? "Disco").Trim();

                var specs = new List<object>();
                specs.Add(Spec("Capacidad", Gb(PropNum(disco, "Size")) + " GB"));
                ManagementBaseObject relacionado = null;
                foreach (ManagementBaseObject r in storage)
                {
                    string friendly = (Prop(r, "FriendlyName") ?? string.Empty).Trim();
                    // A storage row is linked when its FriendlyName appears inside the disk's
                    // Model, case-insensitively; the first such row wins.
                    if (friendly.Length > 0 && nombreDisco.IndexOf(friendly, StringComparison.OrdinalIgnoreCase) >= 0)
                    { relacionado = r; break; }
                }
                if (relacionado != null)
                {
                    string media = Prop(relacionado, "MediaType") ?? string.Empty;
                    string tipo = null;
                    // Prop returns the property's text, so both the numeric and the named form of
                    // the media type are accepted; any other value leaves the Tipo spec out.
                    if (media == "3" || media == "HDD") tipo = "Disco mecánico";
                    else if (media == "4" || media == "SSD") tipo = "SSD";
                    else if (media == "5" || media == "SCM") tipo = "SCM";
                    if (tipo != null) specs.Add(Spec("Tipo", tipo));

                    string bus = Prop(relacionado, "BusType") ?? string.Empty;
                    string conexion = null;
                    // Same dual matching for the bus; unlisted bus values add no Conexión spec.
                    if (bus == "7" || bus == "USB") conexion = "USB";
                    else if (bus == "8" || bus == "RAID") conexion = "RAID";
                    else if (bus == "11" || bus == "SATA") conexion = "SATA";
                    else if (bus == "17" || bus == "NVMe") conexion = "NVMe";
                    if (conexion != null) specs.Add(Spec("Conexión", conexion));
                }
                if (discos.Count > 1)
                    specs.Add(Spec("Unidades", discos.Count.ToString(CultureInfo.InvariantCulture)));

                // Espacio libre de la unidad del sistema.
                string unidadSistema = Environment.GetEnvironmentVariable("SystemDrive");
                foreach (ManagementBaseObject l in Cim("Win32_LogicalDisk"))
                {
                    // The volume is matched by drive letter alone (for example SystemDrive "C:"
                    // against DeviceID "C:"), independently of which physical disk was chosen
                    // above.
                    if (string.Equals(Prop(l, "DeviceID"), unidadSistema, StringComparison.OrdinalIgnoreCase))
                    {
                        specs.Add(Spec("Unidad del sistema", Prop(l, "DeviceID")));
                        specs.Add(Spec("Tamaño de la unidad", Gb(PropNum(l, "Size")) + " GB"));
                        specs.Add(Spec("Espacio libre", Gb(PropNum(l, "FreeSpace")) + " GB"));
                        break;
                    }
                }

                piezas.Add(Pieza("storage", nombreDisco, null, nombreDisco,
                    "confirmed", specs, null));
            }

            // ---------- audio ----------
            var audios = new List<ManagementBaseObject>();
            foreach (ManagementBaseObject sd in Cim("Win32_SoundDevice"))
            {
                // Priority 9 marks virtual and streaming devices, which are discarded before any
                // choice is made.
                if (PrioridadSonido(sd) < 9) audios.Add(sd);
            }

            if (audios.Count > 0)
            {
                audios.Sort((a, b) => PrioridadSonido(a).CompareTo(PrioridadSonido(b)));
                ManagementBaseObject audio = audios[0];
                string nombreAudio = Prop(audio, "Name");

                var specs = new List<object>();
                int prio = PrioridadSonido(audio);
                // Priority 0 or 1 means a separate interface, 2 an onboard codec; 4 and 6 fall
                // into "Sin determinar".
                string conexion = prio <= 1 ? "Interfaz aparte"
                                : prio == 2 ? "Integrado en la placa"
                                : "Sin determinar";
                specs.Add(Spec("Cómo entra el sonido", conexion));
                if (audios.Count > 1)
                {
                    var otros = new List<string>();
                    foreach (ManagementBaseObject otro in audios)
                    {
                        string m = Prop(otro, "Name");
                        if (m != nombreAudio && !otros.Contains(m)) otros.Add(m);
                    }
                    if (otros.Count > 0) specs.Add(Spec("También detectadas", string.Join(", ", otros)));
                }

                // Manufacturer goes through ValorUtil here, unlike the GPU's, so placeholder
                // vendor text is omitted.
                piezas.Add(Pieza("audio", nombreAudio, ValorUtil(Prop(audio, "Manufacturer")),
                    nombreAudio, "confirmed", specs,
                    "Windows dice qué chip de sonido hay, no cuántas entradas físicas tiene ni con qué latencia trabaja. Eso está en la ficha de la interfaz."));
            }

            // ---------- pantalla ----------
            foreach (ManagementBaseObject v in videos)
            {
                ulong ancho = PropNum(v, "CurrentHorizontalResolution");
                if (ancho == 0) continue;
                sistema["display"] = ancho + " × " + PropNum(v, "CurrentVerticalResolution");
                ulong hz = PropNum(v, "CurrentRefreshRate");
                // Refresh rate is stored only when nonzero, as a long.
                if (hz > 0) sistema["refreshHz"] = (long)hz;
                break;
            }

            // ---------- dispositivos con error ----------
            var conError = new List<object>();
            foreach (ManagementBaseObject p in Cim("Win32_PnPEntity"))
            {
                // Any nonzero ConfigManagerErrorCode counts as a failing device; only the first
                // five names are kept for the inventory, while SaludJson lists them all.
                if (PropNum(p, "ConfigManagerErrorCode") == 0) continue;
                if (conError.Count >= 5) break;
                conError.Add(Prop(p, "Name"));
            }
            if (conError.Count > 0) sistema["devicesWithErrors"] = conError;

            // ---------- lo que no aparece en ningún inventario ----------
            var noDetectable = new List<object> {
                new Mapa { { "category", "psu" },
                           { "reason", "Las fuentes convencionales no se comunican con el sistema operativo." } },
                new Mapa { { "category", "case" },
                           { "reason", "La caja no es un dispositivo: no aparece en ningún inventario del sistema." } }
            };

            string ahora = DateTime.Now.ToString("o");
            // Prop may have stored null under "model", so Contains can be true with a null value;
            // IsNullOrEmpty then falls back to "Mi PC".
            string modeloPc = sistema.Contains("model") ? (string)sistema["model"] : null;
            var pc = new Mapa
            {
                { "id", "pc-local" },
                { "name", string.IsNullOrEmpty(modeloPc)
                    ? "Mi PC"
                    : (((sistema.Contains("manufacturer") ? (string)sistema["manufacturer"] : "") + " " +
                        modeloPc).Trim()) },
                { "isDemo", false },
                { "source", "scanner" },
                { "lastScanAt", ahora },
                { "updatedAt", ahora },
                { "components", piezas }
            };

            // errores is placed by reference and, as no query follows, already holds every failure
            // of this run.
            var salida = new Mapa
            {
                { "app", "cyletix-setup" },
                { "version", SchemaVersion },
                { "generator", "DorvaTo" },
                { "exportedAt", ahora },
                { "system", sistema },
                { "readErrors", errores },
                { "notDetectable", noDetectable },
                { "pc", pc }
            };

            return Json.Escribir(salida);
        }

        /// <summary>
        /// Lower is preferred: 0 for NVIDIA, 1 for AMD discrete or Arc, 3 for Intel or integrated
        /// Radeon, 2 for anything else. Matching is case-sensitive and checked in order, so
        /// "Intel(R) Arc" returns 1 before the Intel test, and "AMD Radeon(TM) Graphics" matches
        /// none of the discrete patterns and gets 3.
        /// </summary>
        static int PrioridadGrafica(ManagementBaseObject tarjeta)
        {
            string nombre = Prop(tarjeta, "Name") ?? string.Empty;
            string fab = Prop(tarjeta, "AdapterCompatibility") ?? string.Empty;
            if (Regex.IsMatch(fab, "NVIDIA") || Regex.IsMatch(nombre, "GeForce|Quadro|RTX|GTX")) return 0;
            if (Regex.IsMatch(nombre, "RX|Radeon Pro|Vega|W[5-7]\\d{3}")) return 1;
            if (Regex.IsMatch(nombre, "Arc")) return 1;
            if (Regex.IsMatch(fab, "Intel") || Regex.IsMatch(nombre, "Radeon\\(TM\\) Graphics|UHD|Iris")) return 3;
            return 2;
        }

        /// <summary>
        /// Lower is preferred and 9 means exclude. Order matters: virtual names win first, then
        /// known interface brands (a Focusrite USB device gets 0, not 1), then onboard codecs (a
        /// Realtek USB device gets 2), then USB devices whose manufacturer is not generic
        /// ("gen.rico" covers genérico and generico); HD Audio from GPU or chipset vendors gets 6,
        /// the rest 4.
        /// </summary>
        static int PrioridadSonido(ManagementBaseObject dispositivo)
        {
            string nombre = Prop(dispositivo, "Name") ?? string.Empty;
            string fab = Prop(dispositivo, "Manufacturer") ?? string.Empty;
            if (Regex.IsMatch(nombre, "Virtual|Sonar|Voicemeeter|CABLE|Steam Streaming")) return 9;
            if (Regex.IsMatch(nombre, "Focusrite|Scarlett|Behringer|Steinberg|PreSonus|MOTU|Audient|Native Instruments|Universal Audio|RME|Tascam|Arturia|Solid State Logic")) return 0;
            if (Regex.IsMatch(nombre, "Realtek|Conexant|VIA |ALC[0-9]|IDT|Cirrus|Sound Blaster|Creative")) return 2;
            if (Regex.IsMatch(nombre, "USB") || Regex.IsMatch(fab, "USB"))
            {
                if (!Regex.IsMatch(fab, "gen.rico|generic", RegexOptions.IgnoreCase)) return 1;
            }
            if (Regex.IsMatch(nombre, "High Definition Audio") && Regex.IsMatch(fab, "NVIDIA|AMD|Intel")) return 6;
            return 4;
        }

        static ulong MemoriaDeGrafica(string nombreGpu)
        {
            // La VRAM está en el registro, bajo la clase de adaptadores de pantalla:
            // se busca la subclave cuyo DriverDesc coincide con el nombre de la gráfica.
            try
            {
                using (var clase = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (clase == null) return 0;
                    foreach (string clave in clase.GetSubKeyNames())
                    {
                        // Only four-digit subkeys are adapter instances; other subkeys such as
                        // Properties are skipped.
                        if (!Regex.IsMatch(clave, @"^\d{4}$")) continue;
                        // The per-subkey try lets one unreadable subkey be skipped without
                        // abandoning the search.
                        try
                        {
                            using (var sub = clase.OpenSubKey(clave))
                            {
                                if (sub == null) continue;
                                object desc = sub.GetValue("DriverDesc");
                                if (desc == null) continue;
                                // Exact, case-sensitive comparison after trimming; when two
                                // adapters share a name, the first matching subkey in enumeration
                                // order decides.
                                if (desc.ToString().Trim() != nombreGpu.Trim()) continue;
                                object ram = sub.GetValue("HardwareInformation.qwMemorySize");
                                if (ram == null) continue;
                                return Convert.ToUInt64(ram, CultureInfo.InvariantCulture);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Zero covers a missing class key, no matching adapter, a missing value and any read
            // failure alike.
            return 0;
        }

        // ---------- la salud ----------

        internal static string SaludJson()
        {
            errores = new List<object>();
            // Captured once so that every timestamp in this report, the fallback event time and
            // the uptime share the same instant.
            DateTime ahora = DateTime.Now;
            var eventos = new List<object>();

            // Apagones inesperados (41, 6008) y pantallazos (1001) de los últimos
            // 30 días, del más reciente al más antiguo.
            try
            {
                // timediff is in milliseconds: 30 × 24 × 3600 × 1000 = 2592000000.
                string consulta = "*[System[(EventID=41 or EventID=1001 or EventID=6008)" +
                                  " and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";
                var query = new EventLogQuery("System", PathType.LogName, consulta);
                // Newest first, so the 40-event cap keeps the most recent records.
                query.ReverseDirection = true;
                using (var lector = new EventLogReader(query))
                {
                    EventRecord registro = lector.ReadEvent();
                    while (registro != null && eventos.Count < 40)
                    {
                        // Each record is disposed once its fields are copied out.
                        using (registro)
                        {
                            var e = new Mapa();
                            e["id"] = registro.Id;
                            e["at"] = (registro.TimeCreated ?? ahora).ToString("o");
                            e["provider"] = registro.ProviderName;
                            string msg = null;
                            // FormatDescription can fail or return null when the provider's
                            // message resources are unavailable; the summary then becomes an empty
                            // string.
                            try { msg = registro.FormatDescription(); } catch { }
                            // Only the first line is kept: "line one\r\nline two" splits on '\n'
                            // into "line one\r", and Trim removes the trailing '\r'.
                            e["summary"] = msg == null ? "" : msg.Split(new char[] { '\n' })[0].Trim();
                            eventos.Add(e);
                        }
                        registro = lector.ReadEvent();
                    }
                }
            }
            catch (Exception e)
            {
                // Como en Cim: lo leído se queda y el fallo se apunta, para que un registro que no
                // se deja leer no pase por un equipo sin apagones.
                errores.Add(new Mapa { { "source", "EventLog/System" }, { "message", e.Message } });
            }

            // ---------- discos ----------
            var discos = new List<object>();
            var contadores = Cim("MSFT_StorageReliabilityCounter", @"root\microsoft\windows\storage");
            foreach (ManagementBaseObject disco in Cim("MSFT_PhysicalDisk", @"root\microsoft\windows\storage"))
            {
                // Enlazado por el DeviceId, que el contador comparte con su disco, no por
                // posición: el orden de las dos consultas no está garantizado.
                string numero = Prop(disco, "DeviceId");
                ManagementBaseObject contador = null;
                foreach (ManagementBaseObject c in contadores)
                {
                    string delContador = Prop(c, "DeviceId") ?? string.Empty;
                    // A disk without DeviceId never matches any counter, and its counter fields
                    // become null.
                    if (!string.IsNullOrEmpty(numero) &&
                        string.Equals(delContador, numero, StringComparison.OrdinalIgnoreCase))
                    { contador = c; break; }
                }

                string h = Prop(disco, "HealthStatus") ?? string.Empty;
                // Only the numeric strings are mapped here; any other HealthStatus value reports
                // "desconocido".
                string health = h == "0" ? "sano" : h == "1" ? "aviso"
                              : h == "2" ? "malo" : "desconocido";

                var d = new Mapa();
                d["model"] = (Prop(disco, "FriendlyName") ?? string.Empty).Trim();
                d["health"] = health;
                d["operational"] = Prop(disco, "OperationalStatus");
                ulong temp = contador == null ? 0 : PropNum(contador, "Temperature");
                // A zero temperature is treated as not reported and becomes null.
                d["temperatureC"] = temp > 0 ? (object)(long)temp : null;
                // A present counter lacking PowerOnHours yields 0 through PropNum, not null.
                d["powerOnHours"] = contador == null ? null : (object)(long)PropNum(contador, "PowerOnHours");
                // Wear es desgaste (0 = nuevo), no vida restante: por eso se guarda
                // con su nombre.
                object wear = null;
                if (contador != null)
                {
                    try
                    {
                        object raw = contador["Wear"];
                        // Unlike temperature, a Wear of 0 is kept as 0; null means no counter or
                        // no readable value.
                        if (raw != null) wear = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
                d["wearPercent"] = wear;
                d["readErrors"] = contador == null ? null : (object)(long)PropNum(contador, "ReadErrorsTotal");
                d["writeErrors"] = contador == null ? null : (object)(long)PropNum(contador, "WriteErrorsTotal");
                discos.Add(d);
            }

            // ---------- espacio ----------
            var volumenes = new List<object>();
            foreach (ManagementBaseObject volumen in Cim("Win32_LogicalDisk"))
            {
                // Only volumes whose DriveType is 3 are kept.
                if (PropNum(volumen, "DriveType") != 3) continue;
                double total = PropNum(volumen, "Size");
                // Skipping zero-size volumes also keeps the freePercent division below from
                // dividing by zero.
                if (total <= 0) continue;
                double libre = PropNum(volumen, "FreeSpace");
                var v = new Mapa();
                v["drive"] = Prop(volumen, "DeviceID");
                v["totalGb"] = (long)Math.Round(total / 1073741824.0);
                v["freeGb"] = (long)Math.Round(libre / 1073741824.0);
                // Example: 500 GiB total with 125 GiB free gives totalGb 500, freeGb 125,
                // freePercent 25.
                v["freePercent"] = (long)Math.Round((libre / total) * 100);
                volumenes.Add(v);
            }

            // ---------- dispositivos ----------
            var problemas = new List<object>();
            foreach (ManagementBaseObject p in Cim("Win32_PnPEntity"))
            {
                ulong codigo = PropNum(p, "ConfigManagerErrorCode");
                if (codigo == 0) continue;
                var dispositivo = new Mapa();
                dispositivo["name"] = (Prop(p, "Name") ?? string.Empty).Trim();
                dispositivo["code"] = (long)codigo;
                dispositivo["class"] = Prop(p, "PNPClass");
                problemas.Add(dispositivo);
            }

            // ---------- actualizaciones ----------
            var parcheados = Cim("Win32_QuickFixEngineering");
            // Newest first; patches with no readable date get DateTime.MinValue and sink to the
            // end, so the five kept are the most recent dated ones.
            parcheados.Sort((a, b) => FechaParche(b).CompareTo(FechaParche(a)));
            var parches = new List<object>();
            foreach (ManagementBaseObject qfe in parcheados)
            {
                if (parches.Count >= 5) break;
                var p = new Mapa();
                p["id"] = Prop(qfe, "HotFixID");
                DateTime f = FechaParche(qfe);
                // The MinValue sentinel becomes null in the output instead of a meaningless date.
                p["at"] = f == DateTime.MinValue ? null : (object)f.ToString("yyyy-MM-dd");
                parches.Add(p);
            }

            object horas = null;
            var os = Cim("Win32_OperatingSystem");
            if (os.Count > 0)
            {
                string arranque = Prop(os[0], "LastBootUpTime");
                if (!string.IsNullOrEmpty(arranque))
                {
                    try
                    {
                        DateTime arrancado = ManagementDateTimeConverter.ToDateTime(arranque);
                        // Hours since boot to one decimal: 26.26 elapsed hours gives 26.3. A
                        // missing or unconvertible boot time leaves uptimeHours null.
                        horas = Math.Round((ahora - arrancado).TotalHours, 1);
                    }
                    catch { }
                }
            }

            var salida = new Mapa();
            salida["app"] = "dorvato"; salida["version"] = SchemaVersion;
            salida["checkedAt"] = ahora.ToString("o"); salida["uptimeHours"] = horas;
            salida["events"] = eventos; salida["disks"] = discos; salida["volumes"] = volumenes;
            salida["problemDevices"] = problemas; salida["updates"] = parches;
            salida["readErrors"] = errores;
            return Json.Escribir(salida);
        }

        static DateTime FechaParche(ManagementBaseObject qfe)
        {
            string cruda = Prop(qfe, "InstalledOn");
            // DateTime.MinValue is the "no date" sentinel that both the sort and the output in
            // SaludJson rely on.
            if (string.IsNullOrEmpty(cruda)) return DateTime.MinValue;
            // InstalledOn es texto: primero se prueba en formato invariante y,
            // si no encaja, en el formato del sistema.
            DateTime f;
            if (DateTime.TryParse(cruda, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out f)) return f;
            // This fallback parses with the current culture, so the same text can give a different
            // date on machines with different regional settings.
            if (DateTime.TryParse(cruda, out f)) return f;
            return DateTime.MinValue;
        }
    }
}
