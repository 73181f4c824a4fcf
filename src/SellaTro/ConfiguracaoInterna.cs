/*
 * Holds a process-wide map from string keys to integers in a static field.
 */
using System.Collections.Generic;

internal class ConfiguracaoInterna {
    internal static Dictionary<string, int> Valores;
}
