// Shared by the EF6 provider replacements EntityFramework6.Npgsql and MySql.Data.EntityFramework
// (neither package is served): turns EF6 command trees (query, insert, update, delete) into SQL
// for PostgreSQL or MariaDB/MySQL. Every relational node becomes a SELECT; a node is merged into
// the SELECT below it while SQL's clause order allows, otherwise that SELECT becomes a derived table.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EF6Provider.Common
{
    /// <summary>A row value: its members in type order, each a scalar SQL text or a nested row.</summary>
    internal sealed class RecordShape
    {
        public readonly List<KeyValuePair<string, object>> Members = new List<KeyValuePair<string, object>>();

        public object Get(string name)
        {
            foreach (var member in Members)
                if (member.Key == name)
                    return member.Value;
            throw new NotSupportedException("The row has no member " + name + ".");
        }
    }

    /// <summary>One SELECT under construction.</summary>
    internal sealed class SelectStatement
    {
        public string From;
        public bool FromIsSingleTable;
        public readonly List<string> Where = new List<string>();
        public List<string> GroupBy;
        public List<string> OrderBy;
        public string Limit;
        public string Offset;
        public bool Distinct;
        public bool Projected;
        /// <summary>The element: scalar SQL text or a RecordShape, in terms of the FROM scope.</summary>
        public object Element;

        public SelectStatement MemberwiseCopy()
        {
            return (SelectStatement)MemberwiseClone();
        }

        public bool IsPlain
        {
            get { return Where.Count == 0 && GroupBy == null && OrderBy == null && Limit == null && Offset == null && !Distinct && !Projected; }
        }
    }

    internal sealed class SqlGenerator
    {
        private readonly SqlDialect dialect;
        private readonly DbCommand command;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();
        private int aliasCount;
        private int constantCount;

        public SqlGenerator(SqlDialect dialect, DbCommand command)
        {
            this.dialect = dialect;
            this.command = command;
        }

        public string Generate(DbCommandTree tree)
        {
            var query = tree as DbQueryCommandTree;
            if (query != null)
                return Finalize(Relation(query.Query), null).Sql;
            var insert = tree as DbInsertCommandTree;
            if (insert != null)
                return Insert(insert);
            var update = tree as DbUpdateCommandTree;
            if (update != null)
                return Update(update);
            var delete = tree as DbDeleteCommandTree;
            if (delete != null)
                return Delete(delete);
            // Only query, insert, update and delete trees are turned into SQL here. A
            // DbFunctionCommandTree, which EF6 builds to call a mapped store function or stored
            // procedure, gives NotSupportedException in this stub. The real
            // EntityFramework6.Npgsql and MySql.Data.EntityFramework providers instead turn it
            // into a stored-procedure command.
            throw new NotSupportedException("Command tree " + tree.GetType().Name + " is not supported.");
        }

        // ---------------------------------------------------------------- relational nodes

        private SelectStatement Relation(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Scan:
                    {
                        var set = ((DbScanExpression)e).Target;
                        var alias = NewAlias();
                        return new SelectStatement
                        {
                            From = dialect.TableName(set) + " AS " + alias,
                            FromIsSingleTable = true,
                            Element = ShapeOf(set.ElementType, alias)
                        };
                    }
                case DbExpressionKind.Filter:
                    {
                        var filter = (DbFilterExpression)e;
                        var s = Relation(filter.Input.Expression);
                        // A projection's values are expressions of the FROM scope, so WHERE can use them.
                        if (s.GroupBy != null || s.Distinct || s.Limit != null || s.Offset != null)
                            s = Wrap(s);
                        s.Where.Add(Bound(filter.Input.VariableName, s.Element, () => Scalar(filter.Predicate)));
                        return s;
                    }
                case DbExpressionKind.Project:
                    {
                        var project = (DbProjectExpression)e;
                        var s = Relation(project.Input.Expression);
                        if (s.Distinct)
                            s = Wrap(s);
                        s.Element = Bound(project.Input.VariableName, s.Element, () => Value(project.Projection));
                        s.Projected = true;
                        return s;
                    }
                case DbExpressionKind.Sort:
                    {
                        var sort = (DbSortExpression)e;
                        var s = Relation(sort.Input.Expression);
                        if (s.Distinct || s.Limit != null || s.Offset != null)
                            s = Wrap(s);
                        s.OrderBy = Bound(sort.Input.VariableName, s.Element, () => SortKeys(sort.SortOrder));
                        return s;
                    }
                case DbExpressionKind.Skip:
                    {
                        var skip = (DbSkipExpression)e;
                        var s = Relation(skip.Input.Expression);
                        if (s.Distinct || s.Limit != null || s.Offset != null)
                            s = Wrap(s);
                        s.OrderBy = Bound(skip.Input.VariableName, s.Element, () => SortKeys(skip.SortOrder));
                        s.Offset = Scalar(skip.Count);
                        return s;
                    }
                case DbExpressionKind.Limit:
                    {
                        var limit = (DbLimitExpression)e;
                        var s = Relation(limit.Argument);
                        if (s.Limit != null)
                            s = Wrap(s);
                        s.Limit = Scalar(limit.Limit);
                        return s;
                    }
                case DbExpressionKind.Distinct:
                    {
                        var s = Relation(((DbDistinctExpression)e).Argument);
                        if (s.Limit != null || s.Offset != null || s.Distinct || s.GroupBy != null)
                            s = Wrap(s);
                        s.Projected = true;
                        s.Distinct = true;
                        s.OrderBy = null;
                        return s;
                    }
                case DbExpressionKind.GroupBy:
                    return GroupBy((DbGroupByExpression)e);
                case DbExpressionKind.InnerJoin:
                case DbExpressionKind.LeftOuterJoin:
                case DbExpressionKind.FullOuterJoin:
                    {
                        var join = (DbJoinExpression)e;
                        var left = FromItem(Relation(join.Left.Expression));
                        var right = Relation(join.Right.Expression);
                        // A filtered right side is joined as its table, its filter added to ON: MariaDB's derived
                        // tables cannot see the outer query's columns a correlated filter uses.
                        var rightFilter = e.ExpressionKind != DbExpressionKind.FullOuterJoin && right.From != null && right.Where.Count > 0
                            && right.GroupBy == null && right.OrderBy == null && right.Limit == null && right.Offset == null && !right.Distinct
                            ? right.Where.Select(w => "(" + w + ")").ToList() : null;
                        if (rightFilter == null)
                            right = FromItem(right);
                        var element = new RecordShape();
                        element.Members.Add(new KeyValuePair<string, object>(join.Left.VariableName, left.Element));
                        element.Members.Add(new KeyValuePair<string, object>(join.Right.VariableName, right.Element));
                        variables[join.Left.VariableName] = left.Element;
                        variables[join.Right.VariableName] = right.Element;
                        var condition = Scalar(join.JoinCondition);
                        if (rightFilter != null)
                            condition = "(" + condition + " AND " + string.Join(" AND ", rightFilter) + ")";
                        variables.Remove(join.Left.VariableName);
                        variables.Remove(join.Right.VariableName);
                        var kind = e.ExpressionKind == DbExpressionKind.InnerJoin ? " INNER JOIN "
                            : e.ExpressionKind == DbExpressionKind.LeftOuterJoin ? " LEFT OUTER JOIN " : " FULL OUTER JOIN ";
                        return new SelectStatement { From = left.From + kind + RightOperand(right) + " ON " + condition, Element = element };
                    }
                case DbExpressionKind.CrossJoin:
                    {
                        var cross = (DbCrossJoinExpression)e;
                        var element = new RecordShape();
                        var from = new StringBuilder();
                        foreach (var input in cross.Inputs)
                        {
                            var item = FromItem(Relation(input.Expression));
                            from.Append(from.Length == 0 ? item.From : " CROSS JOIN " + RightOperand(item));
                            element.Members.Add(new KeyValuePair<string, object>(input.VariableName, item.Element));
                        }
                        return new SelectStatement { From = from.ToString(), Element = element };
                    }
                case DbExpressionKind.CrossApply:
                case DbExpressionKind.OuterApply:
                    {
                        var apply = (DbApplyExpression)e;
                        var left = FromItem(Relation(apply.Input.Expression));
                        var rightStatement = Bound(apply.Input.VariableName, left.Element, () => Relation(apply.Apply.Expression));
                        var outer = e.ExpressionKind == DbExpressionKind.OuterApply;
                        var element = new RecordShape();
                        element.Members.Add(new KeyValuePair<string, object>(apply.Input.VariableName, left.Element));
                        if (!dialect.SupportsLateral && IsSingleRow(apply.Apply.Expression))
                        {
                            // No LATERAL (MariaDB): a one-row apply becomes one scalar subquery per column.
                            element.Members.Add(new KeyValuePair<string, object>(apply.Apply.VariableName, MapLeaves(rightStatement.Element,
                                leaf => "(" + Finalize(WithElement(rightStatement, leaf), null).Sql + ")")));
                            var applied = new SelectStatement { From = left.From, FromIsSingleTable = left.FromIsSingleTable, Element = element };
                            if (!outer)
                                applied.Where.Add("EXISTS (" + Finalize(rightStatement, null).Sql + ")");
                            return applied;
                        }
                        var right = Wrap(rightStatement);
                        element.Members.Add(new KeyValuePair<string, object>(apply.Apply.VariableName, right.Element));
                        return new SelectStatement
                        {
                            From = left.From + " " + dialect.LateralJoin(outer) + " " + right.From + (outer ? " ON TRUE" : ""),
                            Element = element
                        };
                    }
                case DbExpressionKind.UnionAll:
                case DbExpressionKind.Intersect:
                case DbExpressionKind.Except:
                    {
                        var binary = (DbBinaryExpression)e;
                        var left = Finalize(Relation(binary.Left), null);
                        var right = Finalize(Relation(binary.Right), left.Names);
                        var op = e.ExpressionKind == DbExpressionKind.UnionAll ? " UNION ALL " : e.ExpressionKind == DbExpressionKind.Intersect ? " INTERSECT " : " EXCEPT ";
                        var alias = NewAlias();
                        return new SelectStatement
                        {
                            From = "(" + left.Sql + op + right.Sql + ") AS " + alias,
                            Element = Rebase(left.Shape, alias)
                        };
                    }
                case DbExpressionKind.NewInstance:
                    {
                        // A literal collection: one SELECT without FROM per element.
                        var rows = ((DbNewInstanceExpression)e).Arguments;
                        if (rows.Count == 1)
                            return new SelectStatement { Element = Value(rows[0]), Projected = true };
                        var parts = new List<string>();
                        Finalized first = null;
                        foreach (var row in rows)
                        {
                            var f = Finalize(new SelectStatement { Element = Value(row), Projected = true }, first == null ? null : first.Names);
                            first = first ?? f;
                            parts.Add(f.Sql);
                        }
                        var alias = NewAlias();
                        return new SelectStatement { From = "(" + string.Join(" UNION ALL ", parts) + ") AS " + alias, Element = Rebase(first.Shape, alias) };
                    }
                default:
                    throw new NotSupportedException("The expression " + e.ExpressionKind + " is not supported as a query source.");
            }
        }

        private static bool IsSingleRow(DbExpression e)
        {
            var limit = e as DbLimitExpression;
            var count = limit == null ? null : limit.Limit as DbConstantExpression;
            return count != null && Convert.ToInt64(count.Value, CultureInfo.InvariantCulture) == 1;
        }

        private static SelectStatement WithElement(SelectStatement s, object element)
        {
            var copy = s.MemberwiseCopy();
            copy.Element = element;
            copy.Projected = true;
            return copy;
        }

        private static object MapLeaves(object shape, Func<string, string> map)
        {
            var record = shape as RecordShape;
            if (record == null)
                return map((string)shape);
            var result = new RecordShape();
            foreach (var member in record.Members)
                result.Members.Add(new KeyValuePair<string, object>(member.Key, MapLeaves(member.Value, map)));
            return result;
        }

        private SelectStatement GroupBy(DbGroupByExpression group)
        {
            var s = Relation(group.Input.Expression);
            // Grouping merges over a filter (so a correlated count stays out of a derived table).
            if (s.GroupBy != null || s.Distinct || s.Limit != null || s.Offset != null || s.Projected)
                s = Wrap(s);
            s.OrderBy = null;
            variables[group.Input.VariableName] = s.Element;
            variables[group.Input.GroupVariableName] = s.Element;
            var keys = group.Keys.Select(Scalar).ToList();
            var rowType = (RowType)((CollectionType)group.ResultType.EdmType).TypeUsage.EdmType;
            var element = new RecordShape();
            var index = 0;
            foreach (var key in keys)
                element.Members.Add(new KeyValuePair<string, object>(rowType.Properties[index++].Name, key));
            foreach (var aggregate in group.Aggregates)
                element.Members.Add(new KeyValuePair<string, object>(rowType.Properties[index++].Name, Aggregate(aggregate)));
            variables.Remove(group.Input.VariableName);
            variables.Remove(group.Input.GroupVariableName);
            // A constant key does not split groups, and a number in GROUP BY would name a column.
            var groupKeys = keys.Where(k => !IsConstantSql(k)).ToList();
            s.GroupBy = groupKeys;
            if (keys.Count > 0 && groupKeys.Count == 0)
                s.GroupBy = new List<string> { "(1 = 1)" };
            s.Element = element;
            s.Projected = true;
            return s;
        }

        private static bool IsConstantSql(string sql)
        {
            double number;
            return sql == "TRUE" || sql == "FALSE" || sql == "NULL" || (sql.StartsWith("'") && sql.EndsWith("'"))
                || double.TryParse(sql, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private string Aggregate(DbAggregate aggregate)
        {
            var function = aggregate as DbFunctionAggregate;
            if (function == null)
                throw new NotSupportedException("Nested group aggregates are not supported.");
            var args = aggregate.Arguments.Select(Scalar).ToList();
            var distinct = function.Distinct ? "DISTINCT " : "";
            string sql;
            switch (function.Function.Name)
            {
                case "Count":
                case "BigCount":
                    sql = !function.Distinct && (args.Count == 0 || IsConstantSql(args[0])) ? "COUNT(*)" : "COUNT(" + distinct + args[0] + ")";
                    break;
                case "Sum": sql = "SUM(" + distinct + args[0] + ")"; break;
                case "Avg": sql = "AVG(" + distinct + args[0] + ")"; break;
                case "Min": sql = "MIN(" + distinct + args[0] + ")"; break;
                case "Max": sql = "MAX(" + distinct + args[0] + ")"; break;
                default: throw new NotSupportedException("The aggregate " + function.Function.FullName + " is not supported.");
            }
            return function.Function.Name == "Min" || function.Function.Name == "Max" ? sql : dialect.AggregateResult(sql, aggregate.ResultType);
        }

        private T Bound<T>(string variable, object element, Func<T> translate)
        {
            object outer;
            var hadOuter = variables.TryGetValue(variable, out outer);
            variables[variable] = element;
            try
            {
                return translate();
            }
            finally
            {
                if (hadOuter)
                    variables[variable] = outer;
                else
                    variables.Remove(variable);
            }
        }

        private List<string> SortKeys(IList<DbSortClause> keys)
        {
            return keys.Select(k => Scalar(k.Expression) + (k.Ascending ? " ASC" : " DESC")).ToList();
        }

        /// <summary>A statement as a FROM item: a plain table or join is used as it is.</summary>
        private SelectStatement FromItem(SelectStatement s)
        {
            return s.IsPlain && s.From != null ? s : Wrap(s);
        }

        private static string RightOperand(SelectStatement item)
        {
            return item.FromIsSingleTable ? item.From : "(" + item.From + ")";
        }

        private SelectStatement Wrap(SelectStatement s)
        {
            var finalized = Finalize(s, null);
            var alias = NewAlias();
            return new SelectStatement
            {
                From = "(" + finalized.Sql + ") AS " + alias,
                FromIsSingleTable = true,
                Element = Rebase(finalized.Shape, alias)
            };
        }

        private sealed class Finalized
        {
            public string Sql;
            public object Shape;
            public List<string> Names;
        }

        /// <summary>Writes the statement with its element flattened into named columns.</summary>
        private Finalized Finalize(SelectStatement s, List<string> names)
        {
            var columns = new List<KeyValuePair<string, string>>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var shape = Flatten(s.Element, "C1", columns, used, names);
            var sql = new StringBuilder("SELECT ");
            if (s.Distinct)
                sql.Append("DISTINCT ");
            sql.Append(string.Join(", ", columns.Select(c => c.Value + " AS " + dialect.QuoteIdentifier(c.Key))));
            if (s.From != null)
                sql.Append(" FROM ").Append(s.From);
            else if (s.Where.Count > 0)
                sql.Append(dialect.FromDual);
            if (s.Where.Count > 0)
                sql.Append(" WHERE ").Append(string.Join(" AND ", s.Where.Select(w => "(" + w + ")")));
            if (s.GroupBy != null && s.GroupBy.Count > 0)
                sql.Append(" GROUP BY ").Append(string.Join(", ", s.GroupBy));
            if (s.OrderBy != null && s.OrderBy.Count > 0)
                sql.Append(" ORDER BY ").Append(string.Join(", ", s.OrderBy));
            if (s.Limit != null)
                sql.Append(" LIMIT ").Append(s.Limit);
            if (s.Offset != null)
                sql.Append(s.Limit == null && dialect is MySqlDialect ? " LIMIT 18446744073709551615" : "").Append(" OFFSET ").Append(s.Offset);
            return new Finalized { Sql = sql.ToString(), Shape = shape, Names = columns.Select(c => c.Key).ToList() };
        }

        private object Flatten(object element, string name, List<KeyValuePair<string, string>> columns, HashSet<string> used, List<string> names)
        {
            var record = element as RecordShape;
            if (record == null)
            {
                var column = names != null ? names[columns.Count] : Unique(name, used);
                columns.Add(new KeyValuePair<string, string>(column, (string)element));
                return column;
            }
            var result = new RecordShape();
            foreach (var member in record.Members)
                result.Members.Add(new KeyValuePair<string, object>(member.Key, Flatten(member.Value, member.Key, columns, used, names)));
            return result;
        }

        private static string Unique(string name, HashSet<string> used)
        {
            var candidate = name;
            for (var i = 1; !used.Add(candidate); i++)
                candidate = name + i.ToString(CultureInfo.InvariantCulture);
            return candidate;
        }

        /// <summary>Column names of a finalized statement, as references through its alias.</summary>
        private object Rebase(object shape, string alias)
        {
            var record = shape as RecordShape;
            if (record == null)
                return alias + "." + dialect.QuoteIdentifier((string)shape);
            var result = new RecordShape();
            foreach (var member in record.Members)
                result.Members.Add(new KeyValuePair<string, object>(member.Key, Rebase(member.Value, alias)));
            return result;
        }

        private RecordShape ShapeOf(EntityTypeBase type, string alias)
        {
            var shape = new RecordShape();
            foreach (var property in type.Members.OfType<EdmProperty>())
                shape.Members.Add(new KeyValuePair<string, object>(property.Name,
                    (alias == null ? "" : alias + ".") + dialect.QuoteIdentifier(property.Name)));
            return shape;
        }

        private string NewAlias()
        {
            return dialect.QuoteIdentifier("t" + (aliasCount++).ToString(CultureInfo.InvariantCulture));
        }

        // ---------------------------------------------------------------- values

        /// <summary>A scalar's SQL text, or the RecordShape of a row value.</summary>
        private object Value(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.VariableReference:
                    {
                        object value;
                        var name = ((DbVariableReferenceExpression)e).VariableName;
                        if (!variables.TryGetValue(name, out value))
                            throw new NotSupportedException("The variable " + name + " is not in scope.");
                        return value;
                    }
                case DbExpressionKind.Property:
                    {
                        var property = (DbPropertyExpression)e;
                        var instance = Value(property.Instance) as RecordShape;
                        if (instance == null)
                            throw new NotSupportedException("Property " + property.Property.Name + " of a scalar.");
                        return instance.Get(property.Property.Name);
                    }
                case DbExpressionKind.NewInstance:
                    {
                        var newInstance = (DbNewInstanceExpression)e;
                        var structural = newInstance.ResultType.EdmType as StructuralType;
                        if (structural == null)
                            throw new NotSupportedException("A collection value is not supported here.");
                        var record = new RecordShape();
                        var members = structural.Members;
                        for (var i = 0; i < newInstance.Arguments.Count; i++)
                            record.Members.Add(new KeyValuePair<string, object>(members[i].Name, Value(newInstance.Arguments[i])));
                        return record;
                    }
                default:
                    return Scalar(e);
            }
        }

        private string Scalar(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.VariableReference:
                case DbExpressionKind.Property:
                case DbExpressionKind.NewInstance:
                    {
                        var value = Value(e);
                        var record = value as RecordShape;
                        if (record == null)
                            return (string)value;
                        throw new NotSupportedException("A row value is used as a scalar.");
                    }
                case DbExpressionKind.Constant:
                    return Constant((DbConstantExpression)e);
                case DbExpressionKind.Null:
                    return dialect is PostgreSqlDialect ? "CAST(NULL AS " + dialect.CastType(e.ResultType) + ")" : "NULL";
                case DbExpressionKind.ParameterReference:
                    return "@" + ((DbParameterReferenceExpression)e).ParameterName;
                case DbExpressionKind.Equals: return Comparison(e, " = ");
                case DbExpressionKind.NotEquals: return Comparison(e, " <> ");
                case DbExpressionKind.GreaterThan: return Comparison(e, " > ");
                case DbExpressionKind.GreaterThanOrEquals: return Comparison(e, " >= ");
                case DbExpressionKind.LessThan: return Comparison(e, " < ");
                case DbExpressionKind.LessThanOrEquals: return Comparison(e, " <= ");
                case DbExpressionKind.And:
                    return "(" + Scalar(((DbAndExpression)e).Left) + " AND " + Scalar(((DbAndExpression)e).Right) + ")";
                case DbExpressionKind.Or:
                    return "(" + Scalar(((DbOrExpression)e).Left) + " OR " + Scalar(((DbOrExpression)e).Right) + ")";
                case DbExpressionKind.Not:
                    return "(NOT " + Scalar(((DbNotExpression)e).Argument) + ")";
                case DbExpressionKind.IsNull:
                    {
                        var argument = ((DbIsNullExpression)e).Argument;
                        var value = Value(argument);
                        var record = value as RecordShape;
                        return "(" + (record != null ? FirstLeaf(record) : (string)value) + " IS NULL)";
                    }
                case DbExpressionKind.Plus: return Arithmetic(e, " + ");
                case DbExpressionKind.Minus: return Arithmetic(e, " - ");
                case DbExpressionKind.Multiply: return Arithmetic(e, " * ");
                case DbExpressionKind.Divide: return Arithmetic(e, " / ");
                case DbExpressionKind.Modulo: return Arithmetic(e, " % ");
                case DbExpressionKind.UnaryMinus:
                    return "(-" + Scalar(((DbArithmeticExpression)e).Arguments[0]) + ")";
                case DbExpressionKind.Like:
                    {
                        var like = (DbLikeExpression)e;
                        var sql = "(" + Scalar(like.Argument) + " LIKE " + Scalar(like.Pattern);
                        if (like.Escape.ExpressionKind != DbExpressionKind.Null)
                            sql += " ESCAPE " + Scalar(like.Escape);
                        return sql + ")";
                    }
                case DbExpressionKind.Case:
                    {
                        var @case = (DbCaseExpression)e;
                        var sql = new StringBuilder("CASE");
                        for (var i = 0; i < @case.When.Count; i++)
                            sql.Append(" WHEN ").Append(Scalar(@case.When[i])).Append(" THEN ").Append(Scalar(@case.Then[i]));
                        sql.Append(" ELSE ").Append(Scalar(@case.Else)).Append(" END");
                        return sql.ToString();
                    }
                case DbExpressionKind.Cast:
                    return "CAST(" + Scalar(((DbCastExpression)e).Argument) + " AS " + dialect.CastType(e.ResultType) + ")";
                case DbExpressionKind.In:
                    {
                        var @in = (DbInExpression)e;
                        if (@in.List.Count == 0)
                            return "(1 = 0)";
                        return "(" + Scalar(@in.Item) + " IN (" + string.Join(", ", @in.List.Select(Scalar)) + "))";
                    }
                case DbExpressionKind.IsEmpty:
                    return "(NOT EXISTS (" + Finalize(Relation(((DbIsEmptyExpression)e).Argument), null).Sql + "))";
                case DbExpressionKind.Any:
                case DbExpressionKind.All:
                    {
                        var quantifier = (DbQuantifierExpression)e;
                        var s = Relation(quantifier.Input.Expression);
                        if (s.GroupBy != null || s.Distinct || s.Limit != null || s.Offset != null || s.Projected)
                            s = Wrap(s);
                        var predicate = Bound(quantifier.Input.VariableName, s.Element, () => Scalar(quantifier.Predicate));
                        if (e.ExpressionKind == DbExpressionKind.Any)
                        {
                            s.Where.Add(predicate);
                            return "(EXISTS (" + Finalize(s, null).Sql + "))";
                        }
                        s.Where.Add("NOT " + predicate + " OR " + predicate + " IS NULL");
                        return "(NOT EXISTS (" + Finalize(s, null).Sql + "))";
                    }
                case DbExpressionKind.Element:
                    {
                        var finalized = Finalize(Relation(((DbElementExpression)e).Argument), null);
                        if (finalized.Names.Count != 1)
                            throw new NotSupportedException("A row-valued subquery is not supported here.");
                        return "(" + finalized.Sql + ")";
                    }
                case DbExpressionKind.Function:
                    return Function((DbFunctionExpression)e);
                default:
                    throw new NotSupportedException("The expression " + e.ExpressionKind + " is not supported.");
            }
        }

        private static string FirstLeaf(RecordShape record)
        {
            var first = record.Members[0].Value;
            var nested = first as RecordShape;
            return nested != null ? FirstLeaf(nested) : (string)first;
        }

        private string Comparison(DbExpression e, string op)
        {
            var comparison = (DbComparisonExpression)e;
            return "(" + Scalar(comparison.Left) + op + Scalar(comparison.Right) + ")";
        }

        private string Arithmetic(DbExpression e, string op)
        {
            var arguments = ((DbArithmeticExpression)e).Arguments;
            return "(" + Scalar(arguments[0]) + op + Scalar(arguments[1]) + ")";
        }

        /// <summary>Numbers and booleans are written in the SQL; other values become parameters.</summary>
        private string Constant(DbConstantExpression constant)
        {
            var value = constant.Value;
            var kind = SqlDialect.KindOf(constant.ResultType);
            switch (kind)
            {
                case PrimitiveTypeKind.Boolean:
                    return dialect.BooleanLiteral((bool)value);
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64:
                    return SqlDialect.IntegerLiteral(value);
                case PrimitiveTypeKind.String:
                    return dialect.StringLiteral((string)value);
                default:
                    var name = "p__c" + (constantCount++).ToString(CultureInfo.InvariantCulture);
                    AddParameter(command, name, constant.ResultType, value);
                    return "@" + name;
            }
        }

        private string Function(DbFunctionExpression e)
        {
            var function = e.Function;
            var args = e.Arguments.Select(Scalar).ToList();
            if (function.NamespaceName != "Edm")
                return (function.StoreFunctionNameAttribute ?? function.Name) + "(" + string.Join(", ", args) + ")";
            switch (function.Name)
            {
                case "Concat": return dialect.Concat(args[0], args[1]);
                case "Length": return dialect.StringLength(args[0]);
                case "ToLower": return "LOWER(" + args[0] + ")";
                case "ToUpper": return "UPPER(" + args[0] + ")";
                case "Trim": return "TRIM(" + args[0] + ")";
                case "LTrim": return "LTRIM(" + args[0] + ")";
                case "RTrim": return "RTRIM(" + args[0] + ")";
                case "Left": return "LEFT(" + args[0] + ", " + args[1] + ")";
                case "Right": return "RIGHT(" + args[0] + ", " + args[1] + ")";
                case "Substring": return "SUBSTRING(" + args[0] + ", " + args[1] + ", " + args[2] + ")";
                case "Replace": return "REPLACE(" + args[0] + ", " + args[1] + ", " + args[2] + ")";
                case "Reverse": return "REVERSE(" + args[0] + ")";
                case "IndexOf": return dialect.IndexOf(args[0], args[1]);
                case "Contains": return "(" + dialect.IndexOf(args[1], args[0]) + " > 0)";
                case "StartsWith": return "(LEFT(" + args[0] + ", " + dialect.StringLength(args[1]) + ") = " + args[1] + ")";
                case "EndsWith": return "(RIGHT(" + args[0] + ", " + dialect.StringLength(args[1]) + ") = " + args[1] + ")";
                case "Year":
                case "Month":
                case "Day":
                case "Hour":
                case "Minute":
                case "Second":
                    return dialect.DatePart(function.Name.ToLowerInvariant(), args[0]);
                case "CurrentDateTime": return dialect.CurrentDateTime;
                case "CurrentUtcDateTime": return dialect.CurrentUtcDateTime;
                case "TruncateTime": return dialect.TruncateTime(args[0]);
                case "AddYears": return dialect.AddInterval(args[0], args[1], "year");
                case "AddMonths": return dialect.AddInterval(args[0], args[1], "month");
                case "AddDays": return dialect.AddInterval(args[0], args[1], "day");
                case "AddHours": return dialect.AddInterval(args[0], args[1], "hour");
                case "AddMinutes": return dialect.AddInterval(args[0], args[1], "minute");
                case "AddSeconds": return dialect.AddInterval(args[0], args[1], "second");
                case "DiffYears": return dialect.DateDiff("year", args[0], args[1]);
                case "DiffMonths": return dialect.DateDiff("month", args[0], args[1]);
                case "DiffDays": return dialect.DateDiff("day", args[0], args[1]);
                case "DiffHours": return dialect.DateDiff("hour", args[0], args[1]);
                case "DiffMinutes": return dialect.DateDiff("minute", args[0], args[1]);
                case "DiffSeconds": return dialect.DateDiff("second", args[0], args[1]);
                case "Abs": return "ABS(" + args[0] + ")";
                case "Ceiling": return "CEILING(" + args[0] + ")";
                case "Floor": return "FLOOR(" + args[0] + ")";
                case "Round": return "ROUND(" + string.Join(", ", args) + ")";
                case "Truncate": return dialect is PostgreSqlDialect ? "TRUNC(" + string.Join(", ", args) + ")" : "TRUNCATE(" + args[0] + ", " + args[1] + ")";
                case "Power": return "POWER(" + args[0] + ", " + args[1] + ")";
                case "NewGuid": return dialect.NewGuid;
                case "BitwiseAnd": return "(" + args[0] + " & " + args[1] + ")";
                case "BitwiseOr": return "(" + args[0] + " | " + args[1] + ")";
                default:
                    throw new NotSupportedException("The function Edm." + function.Name + " is not supported.");
            }
        }

        // ---------------------------------------------------------------- insert, update, delete

        private RecordShape TargetColumns(DbExpressionBinding target)
        {
            var set = ((DbScanExpression)target.Expression).Target;
            return ShapeOf(set.ElementType, null);
        }

        private string Insert(DbInsertCommandTree tree)
        {
            var set = ((DbScanExpression)tree.Target.Expression).Target;
            var table = dialect.TableName(set);
            var columns = new List<string>();
            var values = new List<string>();
            foreach (DbSetClause clause in tree.SetClauses)
            {
                columns.Add(dialect.QuoteIdentifier(((DbPropertyExpression)clause.Property).Property.Name));
                values.Add(Scalar(clause.Value));
            }
            var sql = new StringBuilder("INSERT INTO ").Append(table);
            if (columns.Count == 0)
                sql.Append(dialect is PostgreSqlDialect ? " DEFAULT VALUES" : " () VALUES ()");
            else
                sql.Append(" (").Append(string.Join(", ", columns)).Append(") VALUES (").Append(string.Join(", ", values)).Append(")");
            if (tree.Returning != null)
            {
                if (dialect.ReturningClause)
                {
                    sql.Append(" RETURNING ").Append(ReturningList(tree.Target, tree.Returning));
                }
                else
                {
                    // The row just inserted: its identity key is LAST_INSERT_ID(), other keys are the values set.
                    var keys = new List<string>();
                    foreach (var key in set.ElementType.KeyMembers.OfType<EdmProperty>())
                    {
                        var clause = tree.SetClauses.Cast<DbSetClause>().FirstOrDefault(c => ((DbPropertyExpression)c.Property).Property.Name == key.Name);
                        keys.Add(dialect.QuoteIdentifier(key.Name) + " = " + (clause != null ? values[tree.SetClauses.IndexOf(clause)] : dialect.LastInsertId));
                    }
                    sql.Append("; SELECT ").Append(ReturningList(tree.Target, tree.Returning)).Append(" FROM ").Append(table)
                        .Append(" WHERE ROW_COUNT() > 0 AND ").Append(string.Join(" AND ", keys));
                }
            }
            return sql.ToString();
        }

        private string Update(DbUpdateCommandTree tree)
        {
            var set = ((DbScanExpression)tree.Target.Expression).Target;
            var table = dialect.TableName(set);
            var assignments = new List<string>();
            foreach (DbSetClause clause in tree.SetClauses)
                assignments.Add(dialect.QuoteIdentifier(((DbPropertyExpression)clause.Property).Property.Name) + " = " + Scalar(clause.Value));
            if (assignments.Count == 0)
            {
                // Nothing to change: still touch the row, so the row count tells whether it exists.
                var key = dialect.QuoteIdentifier(set.ElementType.KeyMembers[0].Name);
                assignments.Add(key + " = " + key);
            }
            var predicate = Bound(tree.Target.VariableName, TargetColumns(tree.Target), () => Scalar(tree.Predicate));
            var sql = new StringBuilder("UPDATE ").Append(table).Append(" SET ").Append(string.Join(", ", assignments))
                .Append(" WHERE ").Append(predicate);
            if (tree.Returning != null)
            {
                if (dialect.ReturningClause)
                    sql.Append(" RETURNING ").Append(ReturningList(tree.Target, tree.Returning));
                else
                    sql.Append("; SELECT ").Append(ReturningList(tree.Target, tree.Returning)).Append(" FROM ").Append(table)
                        .Append(" WHERE ROW_COUNT() > 0 AND ").Append(predicate);
            }
            return sql.ToString();
        }

        private string Delete(DbDeleteCommandTree tree)
        {
            var set = ((DbScanExpression)tree.Target.Expression).Target;
            var predicate = Bound(tree.Target.VariableName, TargetColumns(tree.Target), () => Scalar(tree.Predicate));
            return "DELETE FROM " + dialect.TableName(set) + " WHERE " + predicate;
        }

        private string ReturningList(DbExpressionBinding target, DbExpression returning)
        {
            var record = (RecordShape)Bound(target.VariableName, TargetColumns(target), () => Value(returning));
            return string.Join(", ", record.Members.Select(m => (string)m.Value + " AS " + dialect.QuoteIdentifier(m.Key)));
        }

        // ---------------------------------------------------------------- parameters

        public static void AddParameter(DbCommand command, string name, TypeUsage type, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbTypeOf(type);
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public static DbType DbTypeOf(TypeUsage type)
        {
            switch (SqlDialect.KindOf(type))
            {
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                case PrimitiveTypeKind.Byte: return DbType.Byte;
                case PrimitiveTypeKind.SByte: return DbType.SByte;
                case PrimitiveTypeKind.Int16: return DbType.Int16;
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.Decimal: return DbType.Decimal;
                case PrimitiveTypeKind.Double: return DbType.Double;
                case PrimitiveTypeKind.Single: return DbType.Single;
                case PrimitiveTypeKind.DateTime: return DbType.DateTime;
                case PrimitiveTypeKind.DateTimeOffset: return DbType.DateTimeOffset;
                case PrimitiveTypeKind.Time: return DbType.Time;
                case PrimitiveTypeKind.Guid: return DbType.Guid;
                case PrimitiveTypeKind.Binary: return DbType.Binary;
                default: return DbType.String;
            }
        }
    }
}
