// SUSTITUTO de WMI (System.Management), que Windows trae y Mono no: solo lo que llama src/.
// Las filas de cada clase salen de <Clase>.txt en la carpeta EQUIPO_WINDOWS; las de
// Win32_Process, de los procesos de esta máquina (/proc).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        // El espacio de nombres no cuenta: cada clase tiene un solo fichero.
        public ManagementScope(string ruta) { }
    }

    public class ObjectQuery
    {
        internal readonly string Texto;

        public ObjectQuery(string consulta) { Texto = consulta; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string consulta;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query.Texto) { }

        public ManagementObjectSearcher(string query) { consulta = query; }

        // SELECT … FROM Clase [WHERE Propiedad = valor]
        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(consulta, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Consulta no válida: " + consulta);
            string clase = m.Groups[1].Value;
            List<Dictionary<string, string>> filas;
            if (string.Equals(clase, "Win32_Process", StringComparison.OrdinalIgnoreCase)) filas = Procesos();
            else
            {
                try { filas = Equipo.Filas(clase + ".txt"); }
                catch (IOException) { throw new ArgumentException("Clase no válida: " + clase); }
            }
            var coleccion = new ManagementObjectCollection();
            foreach (Dictionary<string, string> fila in filas)
            {
                string valor;
                if (m.Groups[2].Success && !(fila.TryGetValue(m.Groups[2].Value, out valor) && valor == m.Groups[3].Value)) continue;
                coleccion.Filas.Add(new ManagementObject(fila));
            }
            return coleccion;
        }

        private static List<Dictionary<string, string>> Procesos()
        {
            var filas = new List<Dictionary<string, string>>();
            foreach (string carpeta in Directory.GetDirectories("/proc"))
            {
                string pid = Path.GetFileName(carpeta);
                if (!Regex.IsMatch(pid, @"^\d+$")) continue;
                // Un proceso que acaba mientras se lee se salta.
                try
                {
                    string orden = File.ReadAllText(Path.Combine(carpeta, "cmdline")).Replace('\0', ' ').Trim();
                    filas.Add(new Dictionary<string, string> { { "ProcessId", pid }, { "CommandLine", orden } });
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return filas;
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal readonly List<ManagementObject> Filas = new List<ManagementObject>();

        public IEnumerator GetEnumerator() { return Filas.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, string> propiedades;

        internal ManagementBaseObject(Dictionary<string, string> fila) { propiedades = fila; }

        // Una propiedad que la fila no trae se lee como null.
        public object this[string nombre]
        {
            get { string v; return propiedades.TryGetValue(nombre, out v) ? v : null; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, string> fila) : base(fila) { }
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF: yyyymmddHHMMSS.ffffff±UUU, con UUU en minutos respecto a UTC; a hora local.
        public static DateTime ToDateTime(string dmtf)
        {
            Match m = Regex.Match(dmtf ?? string.Empty, @"^(\d{14}\.\d{6})([+-]\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException("dmtf", "Fecha DMTF no válida: " + dmtf);
            DateTime enSuZona = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int minutos = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(enSuZona.AddMinutes(-minutos), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
