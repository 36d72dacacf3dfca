using CotcSdk;

namespace BraneBex
{
    public delegate void Callback();

    /// <summary>
    /// Reports whether an operation succeeded.
    /// </summary>
    public delegate void Callback_OperationDone(bool success);

    /// <summary>
    /// A load step of ResourceManager's function queue: it runs, then reports through cbk.
    /// </summary>
    public delegate void Callback_load(Callback_OperationDone cbk);

    public delegate void Callback_Bundle(Bundle result);
}
