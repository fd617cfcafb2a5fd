/*
 * Shows the newest log file from the relative logs folder, scrolled to the end, when the window
 * opens and on each refresh click. The newest file is the one whose path sorts last, not the
 * latest write time. A missing folder, no matching file or a read error each shows a message
 * instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace TotemJornada.Desktop.Views;

public partial class LogWindow : Window
{
    public LogWindow()
    {
        InitializeComponent();
        CarregarLog();
    }

    private void CarregarLog()
    {
        if (!Directory.Exists("logs"))
        {
            LogTextBox.Text = "Pasta de logs não encontrada.";
            return;
        }

        var aArquivoLog = Directory.GetFiles("logs", "log*.log")
            .OrderByDescending(f => f)
            .FirstOrDefault();

        if (aArquivoLog is null)
        {
            LogTextBox.Text = "Nenhum arquivo de log encontrado.";
            return;
        }

        Title = $"Logs do Sistema — {Path.GetFileName(aArquivoLog)}";

        try
        {
            // FileShare.ReadWrite allows opening the file while another process still holds it
            // open for writing.
            using var aFileStream = new FileStream(aArquivoLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var aStreamReader = new StreamReader(aFileStream);
            LogTextBox.Text = aStreamReader.ReadToEnd();
            LogTextBox.ScrollToEnd();
        }
        catch (Exception aException)
        {
            LogTextBox.Text = $"Erro ao ler o arquivo de log: {aException.Message}";
        }
    }

    private void OnClick_Atualizar(object pSender, RoutedEventArgs pE)
    {
        CarregarLog();
    }

    private void OnClick_Fechar(object pSender, RoutedEventArgs pE)
    {
        Close();
    }
}
