using UnityEngine;

// Duelo Aritmético: generación de problemas con DIFICULTAD SUBIENTE.
//
// Cada ronda sube en operación (ronda 1: suma/resta, ronda 2: multiplicación/división,
// ronda 3 y siguientes: combinadas) y, dentro de cada ronda, cada pregunta entra un poco
// más dura que la anterior (rangos de operandos mayores conforme avanza la serie).
public static class ArithmeticProblemGenerator
{
    // Mezcla el seed del partido con la ronda y el número de pregunta, para que cada
    // participante reciba EXACTAMENTE las mismas preguntas sin necesidad de sincronizarlas
    // por red.
    public static int CombineSeed(int matchSeed, int round, int questionIndex)
    {
        // unchecked lets the multiply-add wrap on overflow instead of throwing, so the same three
        // inputs always give the same seed.
        unchecked
        {
            int h = 17;
            h = h * 486187739 + matchSeed;
            h = h * 486187739 + round;
            h = h * 486187739 + questionIndex;
            return h;
        }
    }

    public static ArithmeticProblem Generate(int matchSeed, int round, int questionIndex)
    {
        // A fresh Random per question means a problem depends only on seed, round and index, never
        // on which questions were generated before.
        var rng = new System.Random(CombineSeed(matchSeed, round, questionIndex));

        // Round 0 or negative also falls to the combined patterns, like round 3 onwards.
        ArithmeticProblem problem = round switch
        {
            1 => GenerateSumaResta(rng, questionIndex),
            2 => GenerateMultiplicacionDivision(rng, questionIndex),
            _ => GenerateCombinada(rng, questionIndex)
        };
        problem.round = round;
        problem.questionIndex = questionIndex;
        return problem;
    }

    // Enteros pequeños con dificultad subiente: conforme avanza la pregunta los rangos
    // crecen. La resta siempre pone el mayor delante, así el resultado nunca es negativo.
    static ArithmeticProblem GenerateSumaResta(System.Random rng, int questionIndex)
    {
        // Next's upper bound is exclusive. Question 1 gives boost 0, a in 5..20 and b in 3..15;
        // question 3 gives boost 12, a in 11..32 and b in 3..27.
        int boost = (questionIndex - 1) * 6;

        int a = rng.Next(5 + boost / 2, 21 + boost);
        int b = rng.Next(3, 16 + boost);

        if (rng.Next(2) == 0)
        {
            return new ArithmeticProblem
            {
                expression = $"{a} + {b}",
                answer = a + b,
                kind = ArithmeticOperationKind.Suma
            };
        }
        // Ordering the operands keeps the result at zero or above; equal operands give 0.
        int bigger = Mathf.Max(a, b);
        int smaller = Mathf.Min(a, b);
        return new ArithmeticProblem
        {
            expression = $"{bigger} - {smaller}",
            answer = bigger - smaller,
            kind = ArithmeticOperationKind.Resta
        };
    }

    static ArithmeticProblem GenerateMultiplicacionDivision(System.Random rng, int questionIndex)
    {
        int boost = questionIndex - 1;

        // Multiplicaciones de tablas y divisiones exactas: el dividendo se construye como
        // divisor × cociente, así la división nunca deja resto.
        if (rng.Next(2) == 0)
        {
            // Question 1 gives a and b in 3..9; question 5 gives boost 4, a in 3..13 and b in
            // 3..11.
            int a = rng.Next(3, 10 + boost);
            int b = rng.Next(3, 10 + boost / 2);
            return new ArithmeticProblem
            {
                expression = $"{a} x {b}",
                answer = (long)a * b,
                kind = ArithmeticOperationKind.Multiplicacion
            };
        }
        int divisor = rng.Next(2, 10 + boost / 2);
        int quotient = rng.Next(3, 13 + boost);
        // Question 1 gives divisor 2..9 and quotient 3..12, so the dividend is at most 108.
        int dividend = divisor * quotient;
        return new ArithmeticProblem
        {
            expression = $"{dividend} / {divisor}",
            answer = quotient,
            kind = ArithmeticOperationKind.Division
        };
    }

    static ArithmeticProblem GenerateCombinada(System.Random rng, int questionIndex)
    {
        int boost = questionIndex - 1;

        // Tablas encadenadas con una suma/resta al principio o al final, o una suma entre
        // paréntesis multiplicada.
        int a = rng.Next(2, 10 + boost);
        // Question 1 gives a and b in 2..9 and c in 2..8.
        int b = rng.Next(2, 10 + boost / 2);
        int c = rng.Next(2, 9 + boost / 2);
        // Four patterns, equally likely.
        int pattern = rng.Next(4);

        switch (pattern)
        {
            // The answer follows usual precedence: the product is taken before the addition.
            case 0:
                return new ArithmeticProblem
                {
                    expression = $"{a} + {b} x {c}",
                    answer = a + (long)b * c,
                    kind = ArithmeticOperationKind.Combinada
                };

            case 1:
            {
                long product = (long)a * b;
                // a and b are at least 2, so product is at least 4 and sub stays below it. For
                // example a=2, b=2 gives sub 1..3 and answer 1..3.
                int sub = rng.Next(1, (int)Mathf.Min(product, 9 + boost)); // resultado siempre ≥ 1
                return new ArithmeticProblem
                {
                    expression = $"{a} x {b} - {sub}",
                    answer = product - sub,
                    kind = ArithmeticOperationKind.Combinada
                };
            }

            case 2:
                return new ArithmeticProblem
                {
                    expression = $"({a} + {b}) x {c}",
                    answer = (long)(a + b) * c,
                    kind = ArithmeticOperationKind.Combinada
                };

            default:
                return new ArithmeticProblem
                {
                    expression = $"{a} x {b} + {c}",
                    answer = (long)a * b + c,
                    kind = ArithmeticOperationKind.Combinada
                };
        }
    }
}
