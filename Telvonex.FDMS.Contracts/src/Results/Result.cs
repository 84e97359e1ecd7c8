namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// Outcome of an SDK call: a value on success, or one or more <see cref="Error"/>s.
/// </summary>
public static class Result
{
    public static Result<T> Failure<T>(IEnumerable<Error> errors) => Result<T>.Failure(errors);
}

public sealed class Result<T>
{
    private readonly T? _value;

    private Result(T? value, IReadOnlyList<Error> errors)
    {
        _value = value;
        Errors = errors;
    }

    public bool IsSuccess => Errors.Count == 0;
    public bool IsFailure => !IsSuccess;
    public IReadOnlyList<Error> Errors { get; }

    /// <summary>The value; reading it from a failed result throws.</summary>
    public T Value => IsSuccess
        ? _value!
        : throw new InvalidOperationException($"Result has no value: {string.Join(", ", Errors.Select(e => e.Code))}");

    /// <summary>The value branch on success, the errors otherwise.</summary>
    public TOut Match<TOut>(Func<T, TOut> onValue, Func<IReadOnlyList<Error>, TOut> onErrors)
        => IsSuccess ? onValue(_value!) : onErrors(Errors);

    public static Result<T> Success(T value) => new(value, []);

    public static Result<T> Failure(params Error[] errors) => Failure((IEnumerable<Error>)errors);

    public static Result<T> Failure(IEnumerable<Error> errors)
    {
        var list = errors.ToList();
        if (list.Count == 0)
            throw new ArgumentException("A failed result needs at least one error.", nameof(errors));
        return new(default, list);
    }

    public static implicit operator Result<T>(T value) => Success(value);
    public static implicit operator Result<T>(Error error) => Failure(error);
}
