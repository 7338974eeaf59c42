/*
 * A plain data holder with ten string properties and one bool, all settable, and no logic or
 * validation, so any string may stay null.
 */
using System;
using System.IO.Compression;
using System.Text.Json;

namespace Zalbetro.Engine
{
    public class ApiItem
    {
        public string Src { get; set; }
        public string Kind { get; set; }
        public string Ns { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Sig { get; set; }
        public string Ret { get; set; }
        public bool Static { get; set; }
        /// <summary>
        /// Obsolete holds text rather than a flag, unlike Static.
        /// </summary>
        public string Obsolete { get; set; }
        public string Sum { get; set; }
        public string Doc { get; set; }
    }
}
