// SUSTITUTO del registro de eventos de Windows (System.Diagnostics.Eventing.Reader), que Mono no
// trae: solo lo que llama src/. Los sucesos del registro <Nombre> salen de Eventos-<Nombre>.txt en
// la carpeta EQUIPO_WINDOWS (Id, TimeCreated en ISO 8601, ProviderName, Message con \n por salto).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// pathType is ignored: the path is always a log name read from Eventos-&lt;path&gt;.txt,
    /// whereas a real query with PathType.FilePath opens an exported log file.
    /// </summary>
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        internal readonly string Registro;
        internal readonly string Consulta;

        public EventLogQuery(string path, PathType pathType, string query)
        {
            Registro = path;
            Consulta = query;
        }

        public bool ReverseDirection { get; set; }
    }

    public class EventLogReader : IDisposable
    {
        private readonly List<EventRecord> sucesos = new List<EventRecord>();
        private int siguiente;

        // La consulta se evalúa: sus EventID=N y su timediff(@SystemTime) <= MS.
        public EventLogReader(EventLogQuery consulta)
        {
            // The real reader evaluates the full XPath. Here only EventID=N terms, where any
            // listed id matches, and the timediff limit filter the events, and every other
            // condition is ignored.
            var ids = new List<int>();
            foreach (Match id in Regex.Matches(consulta.Consulta, @"EventID\s*=\s*(\d+)"))
                ids.Add(int.Parse(id.Groups[1].Value, CultureInfo.InvariantCulture));
            Match plazo = Regex.Match(consulta.Consulta, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            DateTime ahora = DateTime.Now;

            foreach (Dictionary<string, string> fila in Equipo.Filas("Eventos-" + consulta.Registro + ".txt"))
            {
                var suceso = new EventRecord(fila);
                if (ids.Count > 0 && !ids.Contains(suceso.Id)) continue;
                if (plazo.Success && (ahora - suceso.TimeCreated.Value).TotalMilliseconds > double.Parse(plazo.Groups[1].Value, CultureInfo.InvariantCulture)) continue;
                sucesos.Add(suceso);
            }
            sucesos.Sort((a, b) => consulta.ReverseDirection
                ? b.TimeCreated.Value.CompareTo(a.TimeCreated.Value)
                : a.TimeCreated.Value.CompareTo(b.TimeCreated.Value));
        }

        // El siguiente suceso, o null al final.
        public EventRecord ReadEvent()
        {
            return siguiente < sucesos.Count ? sucesos[siguiente++] : null;
        }

        public void Dispose() { }
    }

    public class EventRecord : IDisposable
    {
        private readonly string mensaje;

        internal EventRecord(Dictionary<string, string> fila)
        {
            Id = int.Parse(fila["Id"], CultureInfo.InvariantCulture);
            TimeCreated = DateTime.Parse(fila["TimeCreated"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
            string proveedor;
            fila.TryGetValue("ProviderName", out proveedor);
            ProviderName = proveedor;
            fila.TryGetValue("Message", out mensaje);
        }

        public int Id { get; private set; }

        public DateTime? TimeCreated { get; private set; }

        public string ProviderName { get; private set; }

        public string FormatDescription()
        {
            return mensaje == null ? null : mensaje.Replace("\\n", "\n");
        }

        public void Dispose() { }
    }
}
