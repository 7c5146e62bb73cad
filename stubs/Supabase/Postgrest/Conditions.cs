// Part of the stand-in for postgrest-csharp: filters and LINQ predicates turned into parameterised SQL conditions.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using static Supabase.Postgrest.Constants;

namespace Supabase.Postgrest;

/// <summary>The statement being built: its table and the parameter values collected so far.</summary>
internal sealed class Sql(TableSchema table)
{
    public TableSchema Table { get; } = table;
    public List<object?> Args { get; } = [];

    public string Arg(object? value)
    {
        Args.Add(ModelInfo.Text(value));
        return "$" + Args.Count;
    }

    public string Col(string column) => "_t." + TableSchema.Quote(Table.Column(column).Name);
}

internal static class Conditions
{
    public static Func<Sql, string> Compare(string column, Operator op, object? value) => sql =>
    {
        var col = sql.Col(column);
        var type = sql.Table.Column(column).Type;
        var isNull = value is null || (op == Operator.Is && value is string s && s.Equals("null", StringComparison.OrdinalIgnoreCase));
        return op switch
        {
            Operator.Is when isNull => $"{col} IS NULL",
            Operator.Is => $"{col} IS {(ModelInfo.Text(value) == "true" ? "TRUE" : "FALSE")}",
            Operator.Equals when isNull => $"{col} IS NULL",
            Operator.NotEqual when isNull => $"{col} IS NOT NULL",
            Operator.In => $"{col} = ANY({sql.Arg(value is IEnumerable and not string ? value : Array.Empty<object>())}::{type}[])",
            Operator.ILike => $"{col}::text ILIKE {sql.Arg(ModelInfo.Text(value)!.Replace('*', '%'))}",
            _ => $"{col} {Symbol(op)} {sql.Arg(value)}::{type}",
        };
    };

    private static string Symbol(Operator op) => op switch
    {
        Operator.Equals => "=",
        Operator.NotEqual => "<>",
        Operator.GreaterThan => ">",
        Operator.GreaterThanOrEqual => ">=",
        Operator.LessThan => "<",
        Operator.LessThanOrEqual => "<=",
        _ => throw new NotSupportedException(op.ToString()),
    };

    public static Func<Sql, string> Translate(Expression e)
    {
        switch (e)
        {
            case BinaryExpression { NodeType: ExpressionType.AndAlso or ExpressionType.OrElse } b:
                var left = Translate(b.Left);
                var right = Translate(b.Right);
                var join = b.NodeType == ExpressionType.AndAlso ? "AND" : "OR";
                return sql => $"({left(sql)} {join} {right(sql)})";
            case BinaryExpression b when Comparison(b.NodeType) is { } op:
                var flipped = Member(b.Left) is null;
                var member = Member(flipped ? b.Right : b.Left) ?? throw new NotSupportedException($"No column in {e}");
                var value = Coerce(Eval(flipped ? b.Left : b.Right), member);
                if (flipped) op = op switch
                {
                    Operator.GreaterThan => Operator.LessThan,
                    Operator.LessThan => Operator.GreaterThan,
                    Operator.GreaterThanOrEqual => Operator.LessThanOrEqual,
                    Operator.LessThanOrEqual => Operator.GreaterThanOrEqual,
                    _ => op,
                };
                return Compare(Column(member), op, value);
            case UnaryExpression { NodeType: ExpressionType.Not } u:
                var inner = Translate(u.Operand);
                return sql => $"NOT ({inner(sql)})";
            case MethodCallExpression { Method.Name: "Contains" } call:
                var args = call.Object is null ? call.Arguments : [call.Object, .. call.Arguments];
                var item = Member(args[1]) ?? throw new NotSupportedException($"No column in {e}");
                var source = args[0] is MethodCallExpression { Method.Name: "op_Implicit" } span ? span.Arguments[0] : args[0];
                return Compare(Column(item), Operator.In, Eval(source));
            default:
                if (Member(e) is { } flag) return Compare(Column(flag), Operator.Equals, true);
                var constant = Eval(e) is true;
                return _ => constant ? "true" : "false";
        }
    }

    private static Operator? Comparison(ExpressionType t) => t switch
    {
        ExpressionType.Equal => Operator.Equals,
        ExpressionType.NotEqual => Operator.NotEqual,
        ExpressionType.GreaterThan => Operator.GreaterThan,
        ExpressionType.GreaterThanOrEqual => Operator.GreaterThanOrEqual,
        ExpressionType.LessThan => Operator.LessThan,
        ExpressionType.LessThanOrEqual => Operator.LessThanOrEqual,
        _ => null,
    };

    /// <summary>The row property an expression reads (x.Prop, x.Prop.Value, (object)x.Prop), or null.</summary>
    public static MemberInfo? Member(Expression e)
    {
        while (e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u) e = u.Operand;
        if (e is not MemberExpression m) return null;
        if (m.Member.Name == "Value" && m.Expression is { } owner && Nullable.GetUnderlyingType(owner.Type) is not null)
            return Member(owner);
        var target = m.Expression;
        while (target is UnaryExpression { NodeType: ExpressionType.Convert } c) target = c.Operand;
        return target is ParameterExpression ? m.Member : null;
    }

    public static string Column(MemberInfo member) => ModelInfo.ColumnName(member) ?? member.Name;

    public static string Column(LambdaExpression selector) =>
        Column(Member(selector.Body) ?? throw new NotSupportedException($"No column in {selector}"));

    private static object? Eval(Expression e) =>
        e is ConstantExpression c ? c.Value
            : Expression.Lambda<Func<object?>>(Expression.Convert(e, typeof(object))).Compile(preferInterpretation: true)();

    /// <summary>An enum compared in a lambda arrives as its number; give it back its enum type.</summary>
    private static object? Coerce(object? value, MemberInfo member)
    {
        var type = member is PropertyInfo p ? p.PropertyType : (member as FieldInfo)?.FieldType;
        type = type is null ? null : Nullable.GetUnderlyingType(type) ?? type;
        return type is { IsEnum: true } && value is not null && value.GetType() != type ? Enum.ToObject(type, value) : value;
    }
}
