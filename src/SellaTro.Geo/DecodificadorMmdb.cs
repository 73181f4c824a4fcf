using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace SellaTro.Geo
{
    internal sealed class FormatoMmdbException : Exception
    {
        public FormatoMmdbException(string mensagem) : base(mensagem)
        {
        }
    }

    // Decodificador da seção de dados MMDB, sem dependência de GeoIP2 ou MaxMind.
    // Dois modos de acesso ao byte: memória mapeada (seção de dados, só leitura)
    // ou byte[] em memória (metadados). Em ambos, checa os limites absolutos
    // da seção.
    //
    // No modo mapeado, os bytes são copiados para uma JANELA de 1 KB, renovada
    // só quando a leitura sai dela, em vez de copiar byte a byte.
    internal sealed class DecodificadorMmdb
    {
        // Profundidade máxima de ponteiro recursivo.
        public const int ProfundidadeMaxima = 32;

        // Tamanho máximo aceito para uma string única.
        public const int TamanhoMaxString = 4096;

        // Quantidade máxima de itens em um mapa ou array.
        public const int ItensMaxColecao = 256;

        // Orçamento total de objetos lidos por registro, evitando decoding bomb
        // por arrays/mapas aninhados com tamanhos cada um abaixo do limite individual.
        public const int ValoresMaxPorRegistro = 4096;

        private const int TamanhoJanela = 1024;

        // Exatamente um modo por instância (só lê memória, nunca escreve):
        //   mapeado  => _mem != IntPtr.Zero, lê pela janela a partir do IntPtr;
        //   em bytes => _mem == IntPtr.Zero, lê direto do array gerenciado.
        private readonly IntPtr _mem;   // Zero quando decodifica uma seção em bytes
        private readonly bool _mapeado; // true quando a seção veio de um IntPtr mapeado
        private readonly long _ini, _fim;
        private byte[] _janela;         // cache dos próximos bytes lidos (_mapeado)
        private long _janelaIni;   // deslocamento absoluto da janela
        private int _janelaLen;    // bytes válidos na janela
        /// <summary>
        /// The budget belongs to the instance and never resets, so each decoder should serve one
        /// record. Each value decoded costs 1: a map of 3 string pairs costs 7, and each pointer
        /// hop costs 1 more.
        /// </summary>
        private int _orcamento = 4096;

        // Modo mapeado: seção de dados no IntPtr mapeado, leitura sob demanda.
        public DecodificadorMmdb(IntPtr mem, long ini, long fim)
        {
            _mem = mem;
            _mapeado = true;
            _ini = ini;
            _fim = fim;
            _janela = new byte[TamanhoJanela];
        }

        // Modo em bytes: bloco já em memória, uma janela que cobre tudo.
        public DecodificadorMmdb(byte[] bloco, long ini, long fim)
        {
            // In bytes mode the window is the whole array, so positions are array indices. _ini
            // and _fim still limit reads to a sub-range of it.
            _janela = bloco;
            _janelaIni = 0;
            _janelaLen = bloco.Length;
            _ini = ini;
            _fim = fim;
        }

        private byte Byte(long pos)
        {
            if (pos < _ini || pos >= _fim)
            {
                throw new FormatoMmdbException("deslocamento fora da seção");
            }

            // The window starts at the requested position. A pointer back to an earlier offset
            // therefore triggers a new copy, while reading forward stays in the window.
            if (pos < _janelaIni || pos >= _janelaIni + _janelaLen)
            {
                if (!_mapeado)
                {
                    throw new FormatoMmdbException("deslocamento fora do bloco");
                }

                // re-fetch sob demanda na janela de TamanhoJanela bytes
                long restantes = _fim - pos;
                // The copy is cut at _fim so it never reads past the end of the section.
                var tam = (int)Math.Min(TamanhoJanela, restantes);
                Marshal.Copy(new IntPtr(_mem.ToInt64() + pos),
                    _janela, 0, tam);
                _janelaIni = pos;
                _janelaLen = tam;
            }
            return _janela[(int)(pos - _janelaIni)];
        }

        /// <summary>
        /// Integers are big-endian. n = 0 gives 0 and reads nothing.
        /// </summary>
        private ulong LerInteiro(ref long pos, int n)
        {
            ulong valor = 0;
            for (int i = 0; i < n; i++)
            {
                valor = (valor << 8) | Byte(pos);
                pos++;
            }

            return valor;
        }

        public object Decodificar(ref long pos)
        {
            return Decodificar(ref pos, 0);
        }

        private object Decodificar(ref long pos, int prof)
        {
            // Depth 0..32 is allowed. Pointers add a level, so a pointer cycle ends here instead
            // of looping forever.
            if (prof > ProfundidadeMaxima)
            {
                throw new FormatoMmdbException("profundidade excedida");
            }

            if (--_orcamento < 0)
            {
                throw new FormatoMmdbException("registro grande demais");
            }

            int controle = Byte(pos);
            pos++;
            int tipo = (controle >> 5) & 0x7;
            if (tipo == 0)
            {
                // Tipo estendido: o próximo byte guarda tipo - 7, válido somente 8..15.
                tipo = 7 + Byte(pos);
                pos++;
                if (tipo > 15 || tipo < 8)
                {
                    throw new FormatoMmdbException("tipo estendido inválido");
                }
            }

            if (tipo == 1)
            {
                // Ponteiro: os bits 4..3 do controle dão o modo; nos modos 0..2 os
                // 3 bits baixos são os bits altos do deslocamento.
                int modo = (controle >> 3) & 0x3;
                int low = controle & 0x7;
                ulong deslocamento;
                if (modo == 3)
                {
                    // Modo 3: o offset vem inteiro em 4 bytes e ignora os 3 bits de controle.
                    deslocamento = LerInteiro(ref pos, 4);
                }
                else
                {
                    // Pointer example: control 0x28 is mode 1 with low bits 0. The next bytes 0x00
                    // 0x10 give 16, plus 2048, which is offset 2064.
                    deslocamento = LerInteiro(ref pos, modo + 1) | ((ulong)low << (8 * (modo + 1)));
                    if (modo == 1)
                    {
                        deslocamento += 2048;
                    }
                    else if (modo == 2)
                    {
                        deslocamento += 526336;
                    }
                }

                long ponteiro = _ini + (long)deslocamento;
                // The check is made on the raw offset before it is treated as an absolute
                // position. An offset equal to the section size still fails later in Byte().
                if (deslocamento > (ulong)(_fim - _ini))
                {
                    throw new FormatoMmdbException("ponteiro fora da seção");
                }

                return Decodificar(ref ponteiro, prof + 1);
            }

            // Size example: a size of 29 followed by byte 0x05 is 34, and a size of 30 followed by
            // 0x00 0x01 is 286.
            long tamanho = controle & 0x1F;
            if (tamanho == 29)
            {
                tamanho = 29 + (long)LerInteiro(ref pos, 1);
            }
            else if (tamanho == 30)
            {
                tamanho = 285 + (long)LerInteiro(ref pos, 2);
            }
            else if (tamanho == 31)
            {
                tamanho = 65821 + (long)LerInteiro(ref pos, 3);
            }

            switch (tipo)
            {
                case 2:
                    {
                        if (tamanho > TamanhoMaxString)
                        {
                            throw new FormatoMmdbException("string grande demais");
                        }

                        var n = (int)tamanho;
                        // The range is checked before allocation, so a string declared longer than
                        // the remaining section costs no buffer.
                        if (pos + n > _fim)
                        {
                            throw new FormatoMmdbException("string fora da seção");
                        }

                        var b = new byte[n];
                        for (int i = 0; i < n; i++)
                        {
                            b[i] = Byte(pos);
                            pos++;
                        }

                        return Encoding.UTF8.GetString(b);
                    }

                case 3:
                    {
                        if (tamanho != 8)
                        {
                            throw new FormatoMmdbException("double inválido");
                        }

                        var bits = LerInteiro(ref pos, 8);
                        return BitConverter.Int64BitsToDouble(unchecked((long)bits));
                    }

                case 15:
                    {
                        if (tamanho != 4)
                        {
                            throw new FormatoMmdbException("float inválido");
                        }

                        var bits = (uint)LerInteiro(ref pos, 4);
                        // GetBytes and ToSingle both use host byte order, so the bit pattern
                        // reaches ToSingle unchanged whatever the endianness. The float is widened
                        // to double so callers see a single numeric type.
                        var buf = BitConverter.GetBytes(bits);
                        return (double)BitConverter.ToSingle(buf, 0);
                    }

                case 4:
                    {
                        if (pos + tamanho > _fim)
                        {
                            throw new FormatoMmdbException("bytes fora da seção");
                        }

                        // Byte fields are skipped and become null. Only the cursor moves.
                        pos += tamanho;
                        return null;
                    }

                case 5:
                case 6:
                case 9:
                    {
                        var max = tipo == 5 ? 2 : tipo == 6 ? 4 : 8;
                        if (tamanho > max)
                        {
                            throw new FormatoMmdbException("inteiro grande demais");
                        }

                        // The unsigned types come back as ulong, and a size of 0 gives 0.
                        return LerInteiro(ref pos, (int)tamanho);
                    }

                case 8:
                    {
                        if (tamanho > 4)
                        {
                            throw new FormatoMmdbException("int32 grande demais");
                        }

                        var raw = LerInteiro(ref pos, (int)tamanho);
                        if (tamanho == 4)
                        {
                            // Only a 4-byte int32 is sign-extended. Shorter ones come back as
                            // non-negative longs.
                            return (long)(int)(uint)raw;
                        }

                        return (long)raw;
                    }

                case 10:
                    {
                        if (tamanho > 16)
                        {
                            throw new FormatoMmdbException("uint128 grande demais");
                        }

                        if (tamanho <= 8)
                        {
                            return LerInteiro(ref pos, (int)tamanho);
                        }

                        if (pos + tamanho > _fim)
                        {
                            throw new FormatoMmdbException("uint128 fora da seção");
                        }

                        // A uint128 wider than 8 bytes does not fit in ulong, so it is skipped and
                        // becomes null.
                        pos += tamanho;
                        return null;
                    }

                case 7:
                    {
                        if (tamanho > ItensMaxColecao)
                        {
                            throw new FormatoMmdbException("mapa grande demais");
                        }

                        // The initial capacity is at most 256, so a forged size cannot force a
                        // large allocation.
                        var dict = new Dictionary<string, object>((int)tamanho);
                        for (int i = 0; i < tamanho; i++)
                        {
                            var chave = Decodificar(ref pos, prof + 1);
                            if (!(chave is string s))
                            {
                                throw new FormatoMmdbException("chave de mapa não textual");
                            }

                            object valor = Decodificar(ref pos, prof + 1);
                            // If a key repeats, the last value wins.
                            dict[s] = valor;
                        }

                        return dict;
                    }

                case 11:
                    {
                        if (tamanho > ItensMaxColecao)
                        {
                            throw new FormatoMmdbException("array grande demais");
                        }

                        var arr = new List<object>((int)tamanho);
                        for (int i = 0; i < tamanho; i++)
                        {
                            arr.Add(Decodificar(ref pos, prof + 1));
                        }

                        return arr;
                    }

                case 14:
                    {
                        if (tamanho > 1)
                        {
                            throw new FormatoMmdbException("boolean inválido");
                        }

                        // A boolean's value is the size field itself, and no payload bytes follow.
                        return tamanho == 1;
                    }

                default:
                    // Types 12 and 13 end up here as well.
                    throw new FormatoMmdbException("tipo de dado não suportado");
            }
        }
    }
}
