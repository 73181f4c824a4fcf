/*
 * Holds one round of reads: process entries keyed by PID with parent PID and executable name, and
 * listening ports grouped by PID, stamped when the snapshot object is created.
 */
using System;
using System.Collections.Generic;

namespace SellaTro.Monitor
{
    internal sealed class EntradaProc { public int Pid, Ppid; public string Exe = ""; }
    internal sealed class SnapshotPortas { public DateTime TomadoUtc = DateTime.UtcNow; public Dictionary<int, List<PortaEscuta>> PorPid = new Dictionary<int, List<PortaEscuta>>(); }
    internal sealed class LoteLeitura { public Dictionary<int, EntradaProc> Processos = new Dictionary<int, EntradaProc>(); public SnapshotPortas Portas = new SnapshotPortas(); }
}
