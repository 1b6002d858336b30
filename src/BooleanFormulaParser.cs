using System;
using System.Collections.Generic;

/// <summary>
/// Parses expressions such as "a &amp; !(b | c)" over named boolean variables. There is no operator
/// precedence: operators bind right to left, so "a | b &amp; c" is a | (b &amp; c) and "a &amp; b |
/// c" is a &amp; (b | c).
/// </summary>
public class BooleanFormulaParser
{
    private const char AND = '&'; // Logical AND operator.
    private const char OR = '|'; // Logical OR operator.
    private const char NOT = '!'; // Logical NOT operator.

    public class Formula
    {
        /// <summary>
        /// Tree node: AND and OR use both children, NOT uses only the right child, COMPOUND wraps a
        /// parenthesised subexpression in its left child, and VALUE holds a variable name.
        /// </summary>
        private class part
        {
            public enum Type
            {
                AND,
                OR,
                NOT,
                VALUE,
                COMPOUND
            }

            private Type m_type;
            private string m_name;
            private part m_left;
            private part m_right;

            public part(Type type, string name, part left, part right)
            {
                m_type = type;
                m_name = name;
                m_left = left;
                m_right = right;
            }

            public bool Evaluate(Dictionary<string, bool> varValues)
            {
                switch(m_type)
                {
                    case Type.AND:
                        return m_left.Evaluate(varValues) && Evaluate(m_right, varValues);
                    case Type.OR:
                        return m_left.Evaluate(varValues) || Evaluate(m_right, varValues);
                    case Type.NOT:
                        return !Evaluate(m_right, varValues);
                    case Type.COMPOUND:
                        return m_left.Evaluate(varValues);
                    // A variable missing from the dictionary evaluates to false rather than
                    // throwing.
                    case Type.VALUE:
                        bool value = false;
                        if(varValues.TryGetValue(m_name, out value))
                            return value;
                        break;
                };

                return false;
            }

            /// <summary>
            /// A missing right operand or formula ("a &amp;", a lone "!", an empty formula) is true, as
            /// in the one-off evaluate, so "a &amp;" is a and "!" is false.
            /// </summary>
            public static bool Evaluate(part node, Dictionary<string, bool> varValues)
            {
                return node == null || node.Evaluate(varValues);
            }
        }

        private const char AND = '&'; // Logical AND operator.
        private const char OR = '|'; // Logical OR operator.
        private const char NOT = '!'; // Logical NOT operator.

        private part m_expression;
        private bool m_isNull;

        /// <summary>
        /// Parsing happens once here so repeated Evaluate calls only walk the tree; a null or empty
        /// expression leaves a null root, which evaluates as in the one-off evaluate: false for a
        /// null expression, true for an empty one.
        /// </summary>
        public Formula(string expression)
        {
            m_expression = process(expression);
            m_isNull = expression == null;
        }

        /// <summary>
        /// Lets a plain string be passed wherever a Formula is expected, which parses it on each
        /// conversion.
        /// </summary>
        public static implicit operator Formula(string expression)
        {
            return new Formula(expression);
        }

        private part process(string expression)
        {
            if (expression == null)
            {
                return null;
            }

            part left = null;
            part right = null;
            expression = expression.Trim();
            char leadingChar = getLeadingOperator(expression);

            // A leading '&' or '|' with no left operand is dropped and parsing continues with the
            // rest.
            if (leadingChar != '\0')
            {
                expression = expression.Substring(1).Trim();

                // NOT takes the whole remainder as its operand, so "!a & b" is !(a & b), not (!a)
                // & b.
                if (leadingChar == NOT)
                {
                    right = process(expression);
                    return new part(part.Type.NOT, null, null, right);
                }
            }

            int end = getLeadingTermEndIndex(expression);
            if (end > 0)
            {
                string term; //The current constant or variable/placeholder
                if (expression[0] == '(') // This term is a subexpression. 
                {
                    // end counts through the closing parenthesis, so end - 2 keeps only the inner
                    // text. Example: "(a|b)" has end 5 and yields "a|b".
                    term = expression.Substring(1, end - 2).Trim(); // Strip the opening and closing parentheses from this term.
                    expression = expression.Substring(end).Trim();

                    left = new part(part.Type.COMPOUND, null, process(term), null);
                }
                else // This term has no subexpression. 
                {
                    term = expression.Substring(0, end).Trim(); // The term is the left operand.
                    expression = expression.Substring(end).Trim();

                    left = new part(part.Type.VALUE, term, null, null);
                }
            }

            leadingChar = getLeadingOperator(expression);

            if (leadingChar == AND)
            {
                // With no left term, for example "(" followed by an operator, left stays null and
                // evaluating this node would throw.
                right = process(expression.Substring(1).Trim());
                return new part(part.Type.AND, null, left, right);
            }
            else if (leadingChar == OR)
            {
                right = process(expression.Substring(1).Trim());
                return new part(part.Type.OR, null, left, right);
            }

            // With no operator after the term, the term alone is the result; text that is neither
            // operator nor term is ignored.
            return left;
        }

        private char getLeadingOperator(string expression)
        {
            if (expression.Length == 0)
            {
                return '\0';
            }

            expression = expression.Trim();

            char firstChar = expression[0];
            switch (firstChar)
            {
                case NOT:
                case AND:
                case OR:
                    return firstChar;
            }

            return '\0';
        }

        /// <summary>
        /// Returns the length of the leading term: a name up to whitespace or a special character,
        /// or a parenthesised group including its closing parenthesis. Unbalanced groups run to the
        /// end of the string.
        /// </summary>
        private int getLeadingTermEndIndex(string expression)
        {
            int i = 0;
            expression = expression.Trim();

            if (expression.Length == 0)
                return 0;

            // Search for a white space character or a logical operator, indicating the end of this operand. 
            for (; i < expression.Length && !(char.IsWhiteSpace(expression[i]) || isSpecialCharacter(expression[i])); i++) { }

            if (i == 0 && expression[0] == '(')
            {
                // This term starts with an opening parenthesis... 
                int parenCount = 1;
                for (i = 1; parenCount > 0 && i < expression.Length; i++)
                {
                    char ch = expression[i];
                    if (ch == '(')
                    {
                        ++parenCount;  // Keep track of nested parentheses.
                    }
                    else if (ch == ')')
                    {
                        --parenCount;  // Keep track of nested parentheses.
                    }
                }
            }
            return i;
        }

        private bool isSpecialCharacter(char c)
        {
            switch (c)
            {
                case AND:
                case '(':
                case ')':
                case NOT:
                case OR:
                    return true;
            }

            return false;
        }

        public bool Evaluate(Dictionary<string, bool> varValues)
        {
            return !m_isNull && part.Evaluate(m_expression, varValues);
        }
    }

    /// <summary>
    /// Stateless; one instance can be shared.
    /// </summary>
    public BooleanFormulaParser()
    { 
    }

    //In the case you reuse the same expression just many times then you will avoid
    //repassing over the expression each time recreating the tree each time. 
    //
    //However, if the expression is just thrown at this once, then what this is really
    //doing is taking the expression and turning it into a tree of strings as terms
    //(which may be other sub-expressions) and then in the evaluate phase walking through
    //those subexpressions and terms (strings) finding the values in the variables and 
    //doing the boolean operations to get the value out. 
    public bool Evaluate(Formula expression, Dictionary<string, bool> varValues)
    {
        return expression.Evaluate(varValues);
    }

    //One off evaluation.
    public bool evaluate(string expression, Dictionary<string, bool> varValues)
    {
        if (expression == null)
        {
            return false;
        }

        expression = expression.Trim();
        char leadingChar = getLeadingOperator(expression);

        if (leadingChar != '\0')
        {
            expression = expression.Substring(1).Trim();

            // As in Formula, NOT applies to everything after it.
            if (leadingChar == NOT)
            {
                return !evaluate(expression, varValues);
            }
        }

        // With no leading term the result stays true, so "& a" evaluates like "a".
        bool result = true;
        string part = getLeadingTerm(expression); //The current constant or variable/placeholder
        if (part != null) // Whether the expression contained a leading term...
        {
            expression = expression.Substring(part.Length).Trim(); // The result of this subexpression is the left operand.
            result = evaluateTerm(part, varValues);
        }

        leadingChar = getLeadingOperator(expression);

        if (leadingChar == AND)
        {
            // && and || short-circuit, so the rest of the expression is neither evaluated nor
            // looked up when the left side decides the result.
            return result && evaluate(expression.Substring(1).Trim(), varValues);
        }
        else if (leadingChar == OR)
        {
            return result || evaluate(expression.Substring(1).Trim(), varValues);
        }

        return result;
    }

    private string getLeadingTerm(string expression)
    {
        int i = 0;
        expression = expression.Trim();
        if (expression.Length == 0)
        {
            return null;
        }

        // Search for a white space character or a logical operator, indicating the end of this operand. 
        for (; i < expression.Length && !(char.IsWhiteSpace(expression[i]) || isSpecialCharacter(expression[i])); i++) { }

        if (i == 0 && expression[0] == '(')
        {
            // This term starts with an opening parenthesis... 
            int parenCount = 1;
            for (i = 1; parenCount > 0 && i < expression.Length; i++)
            {
                char ch = expression[i];
                if (ch == '(')
                {
                    ++parenCount;  // Keep track of nested parentheses.
                }
                else if (ch == ')')
                {
                    --parenCount;  // Keep track of nested parentheses.
                }
            }
        }

        // i is never negative here, so this always returns a substring, possibly empty when the
        // text starts with ')'.
        if (i >= 0)
        {
            return expression.Substring(0, i);
        }

        return null;
    }

    private bool evaluateTerm(string term, Dictionary<string, bool> varValues)
    {
        term = term.Trim();

        if (term.Length == 0)
        {
            return false;
        }
        else if (term[0] == '(')
        {
            // A missing closing parenthesis is tolerated; the rest of the term is evaluated as is.
            term = term.Substring(1);
            if (term.EndsWith(")"))
            {
                term = term.Substring(0, term.Length - 1);
            }

            return evaluate(term, varValues);
        }
        else
        {
            if (varValues.ContainsKey(term))
                return varValues[term];
        }
        return false;
    }

    private char getLeadingOperator(string expression)
    {
        if (expression.Length == 0)
        {
            return '\0';
        }

        expression = expression.Trim();

        char firstChar = expression[0];
        switch (firstChar)
        {
            case NOT:
            case AND:
            case OR:
                return firstChar;
        }

        return '\0';
    }

    private bool isSpecialCharacter(char c)
    {
        switch (c)
        {
            case AND:
            case '(':
            case ')':
            case NOT:
            case OR:
                return true;
        }

        return false;
    }
}
