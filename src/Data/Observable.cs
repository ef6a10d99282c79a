namespace RenneLix.Data;

/// <summary>
/// A value that tells when it changes. <see cref="Changed"/> runs on the thread that set the value,
/// and only when the new value differs from the old one.
/// </summary>
public sealed class Observable<T>(T initial)
{
    private T _value = initial;

    public event Action<T>? Changed;

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            Changed?.Invoke(value);
        }
    }
}
