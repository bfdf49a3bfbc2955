using System;

namespace InovarMais.Core.Shared
{
    /// <summary>The databases the program reaches; each has its connection string in the settings.</summary>
    public enum BdItem
    {
        Faturacao,
        INovarFaturacao,
        InovarMais_DBASE,
        INOVARMAIS,
        Ctl,
        Zeus
    }

    /// <summary>Reports the progress of a long task to whoever listens.</summary>
    public class ProgressReporter
    {
        public event Action<int, int> MinMaxDefinidos;
        public event Action<int, string, string> Progresso;

        public void SetMinMaxProgressBar(int min, int max)
        {
            if (MinMaxDefinidos != null)
                MinMaxDefinidos(min, max);
        }

        public void ReportProgress(int value, string title, string message)
        {
            if (Progresso != null)
                Progresso(value, title, message);
        }
    }
}
