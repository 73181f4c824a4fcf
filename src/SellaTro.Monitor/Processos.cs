/*
 * Resolves a process ID into an InfoProcesso holding a name, executable path, and the description
 * and company from the file's version resource. Obter starts from a placeholder name, then tries
 * to read the image path through a limited query handle. With a path it takes the file name and
 * version data; without one it falls back to the process name reported by Process. Every failure
 * is swallowed, so the caller always gets an object carrying at least the placeholder name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SellaTro.Monitor
{
    public sealed class InfoProcesso
    {
        public int Pid;
        public string Nome = "";
        public string Caminho = "";
        public string Descricao = "";
        public string Empresa = "";
    }

    public static class Processos
    {
        /// <summary>
        /// Limited query right, which is all QueryFullProcessImageNameW needs to read the image
        /// path.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const int TamanhoMaximoCaminho = 1024;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint acesso, bool herdar, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr processo, uint flags, StringBuilder nome, ref uint tamanho);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// PID 0 and 4 get fixed names; any other PID gets a label such as "PID 1234" until a real
        /// name is found.
        /// </summary>
        internal static string NomeProvisorio(int pid)
        {
            if (pid == 0) return "Ocioso";
            if (pid == 4) return "System";
            return "PID " + pid;
        }

        public static InfoProcesso Obter(int pid)
        {
            InfoProcesso info = new InfoProcesso();
            info.Pid = pid;
            info.Nome = NomeProvisorio(pid);
            // For 0 and 4 no handle is attempted, so the placeholder is final.
            if (pid == 0 || pid == 4) return info;

            try
            {
                string caminho = "";
                IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                if (h != IntPtr.Zero)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder(TamanhoMaximoCaminho);
                        // Passes the capacity in characters; on success the call overwrites tam
                        // with the length actually written.
                        uint tam = (uint)sb.Capacity;
                        if (QueryFullProcessImageNameW(h, 0, sb, ref tam)) caminho = sb.ToString();
                    }
                    finally
                    {
                        // Runs even if the query throws, so the handle never outlives this block.
                        CloseHandle(h);
                    }
                }

                if (caminho.Length > 0)
                {
                    info.Caminho = caminho;
                    info.Nome = Path.GetFileNameWithoutExtension(caminho);
                    // A failed version read leaves Descricao and Empresa empty but keeps the path
                    // and name already set.
                    try
                    {
                        FileVersionInfo versao = FileVersionInfo.GetVersionInfo(caminho);
                        info.Descricao = versao.FileDescription ?? "";
                        info.Empresa = versao.CompanyName ?? "";
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    try
                    {
                        // Reached when the handle could not be opened or the query failed.
                        info.Nome = Process.GetProcessById(pid).ProcessName;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            return info;
        }
    }
}
