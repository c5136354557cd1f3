/*
 * Turns a value into JSON text by recursing into one StringBuilder: booleans, strings and numbers
 * map directly, dictionaries become objects in their enumeration order, other enumerables become
 * arrays, and anything else is written as the quoted text of its ToString. Mapa, an
 * OrderedDictionary, enumerates in insertion order, so building a reply with it fixes the order of
 * the keys.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace DorvaTo
{
    // Lo justo de JSON para responder a la web: cadenas, números, sí/no y objetos con su orden.
    internal static class Json
    {
        internal static string Escribir(object valor)
        {
            StringBuilder sb = new StringBuilder();
            Volcar(valor, sb);
            return sb.ToString();
        }

        private static void Volcar(object valor, StringBuilder sb)
        {
            if (valor == null) { sb.Append("null"); return; }

            if (valor is bool) { sb.Append((bool)valor ? "true" : "false"); return; }
            if (valor is string) { Texto((string)valor, sb); return; }
            // Integers are formatted with the invariant culture, so no locale-specific sign or
            // grouping characters can appear.
            if (valor is int || valor is long || valor is uint || valor is ulong)
            { sb.Append(Convert.ToString(valor, CultureInfo.InvariantCulture)); return; }
            // Every floating type is widened to double and written in round-trip format "R". For
            // example, 0.1f becomes 0.10000000149011612, the double nearest to it, and 1.5m
            // becomes 1.5.
            if (valor is double || valor is float || valor is decimal)
            { sb.Append(Convert.ToDouble(valor).ToString("R", CultureInfo.InvariantCulture)); return; }

            // The dictionary test must come before the enumerable one, because an IDictionary is
            // also IEnumerable and would otherwise come out as an array of entries.
            IDictionary objeto = valor as IDictionary;
            if (objeto != null)
            {
                sb.Append('{');
                bool primero = true;
                foreach (DictionaryEntry par in objeto)
                {
                    if (!primero) sb.Append(',');
                    primero = false;
                    // Keys are cast to string, so a dictionary with any other key type throws
                    // InvalidCastException here.
                    Texto((string)par.Key, sb);
                    sb.Append(':');
                    Volcar(par.Value, sb);
                }
                sb.Append('}');
                return;
            }

            // Strings are also IEnumerable, which is why they are handled earlier. An empty list
            // gives [].
            IEnumerable lista = valor as IEnumerable;
            if (lista != null)
            {
                sb.Append('[');
                bool primero = true;
                foreach (object uno in lista)
                {
                    if (!primero) sb.Append(',');
                    primero = false;
                    Volcar(uno, sb);
                }
                sb.Append(']');
                return;
            }

            Texto(valor.ToString(), sb);
        }

        private static void Texto(string texto, StringBuilder sb)
        {
            sb.Append('"');
            foreach (char c in texto)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    // El orden de las claves importa: la web los lee en el que van.
    internal sealed class Mapa : OrderedDictionary
    {
    }
}
