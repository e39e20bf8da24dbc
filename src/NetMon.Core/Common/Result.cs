namespace NetMon.Core.Common;

/// <summary>
/// The outcome of an operation that can fail for a reason the caller should show or map: a
/// success, or a failure with a message and a <see cref="ResultErrorKind"/>.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, string? error, ResultErrorKind errorKind)
    {
        IsSuccess = isSuccess;
        Error = error;
        ErrorKind = errorKind;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;

    /// <summary>Null on success.</summary>
    public string? Error { get; }

    /// <summary><see cref="ResultErrorKind.None"/> on success.</summary>
    public ResultErrorKind ErrorKind { get; }

    private static readonly Result Ok = new(true, null, ResultErrorKind.None);

    public static Result Success() => Ok;

    public static Result Failure(string error, ResultErrorKind kind = ResultErrorKind.None) => new(false, error, kind);

    /// <summary>The argument names the subject that was not found ("Device", "Backup 12").</summary>
    public static Result NotFound(string what) => new(false, NotFoundMessage(what), ResultErrorKind.NotFound);

    public static Result Conflict(string error) => new(false, error, ResultErrorKind.Conflict);

    public static Result Forbidden(string error) => new(false, error, ResultErrorKind.Forbidden);

    protected static string NotFoundMessage(string what) => $"{what} was not found.";
}

/// <summary>A <see cref="Result"/> that carries a value on success.</summary>
public sealed class Result<T> : Result
{
    private readonly T? _value;

    private Result(T value) : base(true, null, ResultErrorKind.None) => _value = value;

    private Result(string error, ResultErrorKind kind) : base(false, error, kind) => _value = default;

    /// <summary>The value of a success; reading it from a failure throws.</summary>
    public T Value => IsSuccess
        ? _value!
        : throw new InvalidOperationException($"A failed result has no value: {Error}");

    /// <summary>The value of a success, or the default of <typeparamref name="T"/> for a failure.</summary>
    public T? ValueOrDefault => _value;

    public static Result<T> Success(T value) => new(value);

    public new static Result<T> Failure(string error, ResultErrorKind kind = ResultErrorKind.None) => new(error, kind);

    public new static Result<T> NotFound(string what) => new(NotFoundMessage(what), ResultErrorKind.NotFound);

    public new static Result<T> Conflict(string error) => new(error, ResultErrorKind.Conflict);

    public new static Result<T> Forbidden(string error) => new(error, ResultErrorKind.Forbidden);

    /// <summary>Maps the value of a success; a failure keeps its error and kind.</summary>
    public Result<TOut> Map<TOut>(Func<T, TOut> map) =>
        IsSuccess ? Result<TOut>.Success(map(_value!)) : Result<TOut>.Failure(Error!, ErrorKind);
}
