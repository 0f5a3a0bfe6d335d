/*
 * Pairs a CAN result code with a decoded value. Value is meaningful only when Result is Ok;
 * failures carry the default of T.
 */
using CALVATOR.CommonContracts;

namespace CALVATOR.Helpers;

public class ConfigDataReadRequestResult<T>
{
    public ConfigDataReadRequestResult(CanResultCode result, T value = default)
    {
        Result = result;
        Value = value;
    }

    public CanResultCode Result { get; }
    public T Value { get; }

    public bool IsSuccess => Result == CanResultCode.Ok;

    public override string ToString()
    {
        if (!IsSuccess)
            return $"Error: {Result}";
        return $"Success: {Value}";
    }
}
