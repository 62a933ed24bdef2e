using System.Diagnostics;
using System.Threading;

namespace ValvaVex;

/// Одна задача на игру: устанавливается, обновляется или удаляется.
public sealed class Job
{
    public WorkState State;
    public string Version;
    public bool Update;
    /// <summary>
    /// Back means rolling back to the previous version using the stored copy of its files.
    /// </summary>
    public bool Back;       // откат до предыдущей версии по запасу файлов
    public bool Removing;
    public string Error = "";       // что не вышло, по-русски, для окна
    /// <summary>
    /// The exception class name is kept apart from the Russian message so report filtering can
    /// match on it.
    /// </summary>
    public string ErrorKind = "";   // класс исключения: фильтр ложных отчётов видит и английский текст
    public Step Step;
    public long Done, Total;        // байты загрузки
    public double Speed;
    public Process Setup;           // установщик, пока работает
    public CancellationTokenSource Cancel = new();
    public event Action Changed;
    /// <summary>
    /// Changed runs on the calling thread, so subscribers must marshal to the UI themselves.
    /// </summary>
    public void Tell() => Changed?.Invoke();
    /// В работе: не закончена и без ошибки; законченную или сорванную Installer.Start заменяет.
    public bool Busy => Step != Step.Done && Error.Length == 0;
}
