/*
 * Builds a map from process ID to the internal names of the active Win32 services running in that
 * process, by enumerating the service control manager. PorPid opens the manager with enumeration
 * rights and reads ENUM_SERVICE_STATUS_PROCESS records into an unmanaged buffer over one or more
 * rounds. It groups the names by PID, then sorts each group. Any exception yields an empty map,
 * and the buffer and manager handle are released in finally on every path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SellaTro.Monitor
{
    public static class ServicosWindows
    {
        private const uint ScManagerEnumerateService = 0x0004;
        private const int  ScEnumProcessInfo = 0;        // SC_ENUM_PROCESS_INFO
        private const uint ServiceWin32 = 0x00000030;    // Win32OwnProcess + Win32ShareProcess
        private const uint ServiceActive = 0x00000001;
        private const int  ErroMaisDados = 234;          // ERROR_MORE_DATA
        private const uint TamanhoInicialBuffer = 65536;
        private const int  MaxVoltas = 20;

        /// <summary>
        /// Sequential layout mirrors the native record, so PtrToStructure can read each entry at a
        /// fixed stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ENUM_SERVICE_STATUS_PROCESS
        {
            public IntPtr NomeServico;     // chave interna — não é o nome exibido
            public IntPtr NomeExibicao;
            public uint   Tipo;
            public uint   Estado;
            public uint   Controles;
            public uint   CodigoWin32;
            public uint   CodigoEspecifico;
            public uint   Checkpoint;
            public uint   DicaEspera;
            public uint   Pid;
            public uint   Flags;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManagerW(string maquina, string banco, uint acesso);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumServicesStatusExW(IntPtr scm, int nivel, uint tipo, uint estado,
            IntPtr buffer, uint tamanho, out uint necessario, out uint quantidade, ref uint retomar, string grupo);
        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr h);

        /// <summary>Mapeia PID → nomes internos dos serviços hospedados nele, em ordem alfabética.</summary>
        public static Dictionary<int, string[]> PorPid()
        {
            Dictionary<int, string[]> resultado = new Dictionary<int, string[]>();
            Dictionary<int, List<string>> em_lista = new Dictionary<int, List<string>>();

            IntPtr scm = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                scm = OpenSCManagerW(null, null, ScManagerEnumerateService);
                // Without a manager handle the result is an empty map, not an exception.
                if (scm == IntPtr.Zero) return resultado;

                // 64 KiB cobre o SCM inteiro de uma vez na prática; se faltar, cresce e tenta de novo.
                uint cap = TamanhoInicialBuffer;
                // Resume handle: the API advances it so each round continues after the entries
                // already returned instead of starting over.
                uint retomar = 0;
                buffer = Marshal.AllocHGlobal((int)cap);
                // Record stride; entry i is read at buffer + i * tam.
                int tam = Marshal.SizeOf(typeof(ENUM_SERVICE_STATUS_PROCESS));

                // Bounds the enumeration to 20 calls.
                for (int volta = 0; volta < MaxVoltas; volta++)
                {
                    uint necessario, qtd;
                    bool ok = EnumServicesStatusExW(scm, ScEnumProcessInfo, ServiceWin32, ServiceActive,
                                                    buffer, cap, out necessario, out qtd, ref retomar, null);
                    // Read right after the call, before other interop can overwrite the last
                    // error.
                    int err = Marshal.GetLastWin32Error();

                    // Entries returned alongside ERROR_MORE_DATA are consumed in this round,
                    // because retomar has already moved past them and the next call overwrites the
                    // buffer.
                    for (int i = 0; i < qtd; i++)
                    {
                        ENUM_SERVICE_STATUS_PROCESS s = (ENUM_SERVICE_STATUS_PROCESS)Marshal.PtrToStructure(
                            new IntPtr(buffer.ToInt64() + (long)i * tam), typeof(ENUM_SERVICE_STATUS_PROCESS));
                        // The name is copied into a managed string now, while the buffer still
                        // holds this round's data.
                        string nome = Marshal.PtrToStringUni(s.NomeServico);
                        // Entries with PID 0 or an empty name are skipped.
                        if (s.Pid == 0 || string.IsNullOrEmpty(nome)) continue;

                        List<string> lista;
                        if (!em_lista.TryGetValue((int)s.Pid, out lista)) { lista = new List<string>(); em_lista[(int)s.Pid] = lista; }
                        lista.Add(nome);
                    }

                    // Only ERROR_MORE_DATA leads to another round; success or any other error ends
                    // the loop.
                    if (ok || err != ErroMaisDados) break;
                    // Grows only when the required size exceeds capacity, e.g. necessario 70000
                    // with cap 65536 gives a new 74096-byte buffer; the old contents are not
                    // needed since they were already read.
                    if (necessario > cap)
                    {
                        Marshal.FreeHGlobal(buffer);
                        // Cleared before reallocating so finally does not free the old pointer a
                        // second time if AllocHGlobal throws.
                        buffer = IntPtr.Zero;
                        cap = necessario + 4096;
                        buffer = Marshal.AllocHGlobal((int)cap);
                    }
                }

                foreach (KeyValuePair<int, List<string>> kv in em_lista)
                {
                    // Case-insensitive ordering, so "Dnscache" and "dhcp" come out as dhcp,
                    // Dnscache.
                    kv.Value.Sort(StringComparer.OrdinalIgnoreCase);
                    resultado[kv.Key] = kv.Value.ToArray();
                }
            }
            catch (Exception)
            {
                // Partial results are discarded, so the caller gets either the full map or an
                // empty one.
                resultado.Clear();
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (scm != IntPtr.Zero) CloseServiceHandle(scm);
            }
            return resultado;
        }
    }
}
