/// <summary>
/// Defines five operation kinds and a serializable record of one problem: expression, long answer,
/// kind, round and question index.
/// </summary>
public enum ArithmeticOperationKind
{
    Suma,
    Resta,
    Multiplicacion,
    Division,
    Combinada
}

[System.Serializable]
public struct ArithmeticProblem
{
    public string expression;
    public long answer;
    public ArithmeticOperationKind kind;
    public int round;
    public int questionIndex;
}
