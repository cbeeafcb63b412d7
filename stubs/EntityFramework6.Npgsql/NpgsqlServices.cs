// Stand-in for an EF6 provider for PostgreSQL, written from this project's callers (003_Flower Models):
// the provider services EF asks for, a manifest of the store types the model uses, and SQL for the
// commands the site runs (select with filter/projection/limit, insert returning the identity).
// The commands go to Npgsql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Npgsql
{
    public sealed class NpgsqlServices : DbProviderServices
    {
        public static NpgsqlServices Instance { get; } = new NpgsqlServices();

        /// <summary>
        /// The stub gives a fixed token without looking at the connection, whereas the
        /// EntityFramework6.Npgsql provider derives the token from the server's version.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "15";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new NpgsqlProviderManifest();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = new NpgsqlCommand();
            var generator = new SqlGenerator(command);
            command.CommandText = generator.Generate(commandTree);
            // Every tree parameter gets DbType.String here, whatever its model type; the real
            // provider sets each parameter's type from its type usage.
            foreach (var parameter in commandTree.Parameters)
                command.Parameters.Add(new NpgsqlParameter { ParameterName = parameter.Key, DbType = DbType.String });
            return CreateCommandDefinition(command);
        }
    }

    internal sealed class NpgsqlProviderManifest : DbXmlEnabledProviderManifest
    {
        public NpgsqlProviderManifest() : base(OpenManifest()) { }

        private static XmlReader OpenManifest()
        {
            return XmlReader.Create(typeof(NpgsqlProviderManifest).Assembly.GetManifestResourceStream("Npgsql.ProviderManifest.xml"));
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var edmType = PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind);
            switch (edmType.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                    return TypeUsage.CreateStringTypeUsage(edmType, true, false);
                case PrimitiveTypeKind.Binary:
                    return TypeUsage.CreateBinaryTypeUsage(edmType, false);
                case PrimitiveTypeKind.Decimal:
                    return TypeUsage.CreateDecimalTypeUsage(edmType, (byte)storeType.Facets["Precision"].Value, (byte)storeType.Facets["Scale"].Value);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edmType);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            string name;
            // Only Int32, Decimal, String and Binary are mapped here, to int4, numeric, text and
            // bytea. Any other type throws, unlike the real provider, which maps the other
            // primitive types as well.
            switch (((PrimitiveType)edmType.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int32: name = "int4"; break;
                case PrimitiveTypeKind.Decimal: name = "numeric"; break;
                case PrimitiveTypeKind.String: name = "text"; break;
                case PrimitiveTypeKind.Binary: name = "bytea"; break;
                default: throw new NotSupportedException("No PostgreSQL type for " + edmType.EdmType.Name);
            }
            return TypeUsage.CreateDefaultTypeUsage(StoreTypeNameToStorePrimitiveType[name]);
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // Every information type throws here, where the real manifest supplies the store
            // schema definition and mapping.
            throw new NotSupportedException(informationType);
        }
    }

    internal sealed class SqlGenerator
    {
        private readonly NpgsqlCommand _command;

        public SqlGenerator(NpgsqlCommand command)
        {
            _command = command;
        }

        public string Generate(DbCommandTree tree)
        {
            var query = tree as DbQueryCommandTree;
            if (query != null)
                return Sql(query.Query);
            var insert = tree as DbInsertCommandTree;
            if (insert != null)
                return Insert(insert);
            // Only query and insert trees become SQL here. Update, delete and function trees
            // throw, though the real provider generates SQL for them.
            throw new NotSupportedException(tree.CommandTreeKind + " commands are not supported");
        }

        private string Insert(DbInsertCommandTree tree)
        {
            var clauses = tree.SetClauses.Cast<DbSetClause>().ToList();
            return "INSERT INTO " + Table((DbScanExpression)tree.Target.Expression)
                + " (" + string.Join(", ", clauses.Select(c => Quote(((DbPropertyExpression)c.Property).Property.Name))) + ")"
                + " VALUES (" + string.Join(", ", clauses.Select(c => Sql(c.Value))) + ")"
                + " RETURNING " + Columns((DbNewInstanceExpression)tree.Returning, p => Quote(((DbPropertyExpression)p).Property.Name));
        }

        private string Sql(DbExpression e)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Filter:
                    var filter = (DbFilterExpression)e;
                    return "SELECT * FROM " + From(filter.Input) + " WHERE " + Sql(filter.Predicate);
                case DbExpressionKind.Project:
                    var project = (DbProjectExpression)e;
                    return "SELECT " + Columns((DbNewInstanceExpression)project.Projection, Sql) + " FROM " + From(project.Input);
                case DbExpressionKind.Limit:
                    var limit = (DbLimitExpression)e;
                    return Sql(limit.Argument) + " LIMIT " + Sql(limit.Limit);
                case DbExpressionKind.Property:
                    var property = (DbPropertyExpression)e;
                    return Sql(property.Instance) + "." + Quote(property.Property.Name);
                case DbExpressionKind.VariableReference:
                    return Quote(((DbVariableReferenceExpression)e).VariableName);
                case DbExpressionKind.ParameterReference:
                    return "@" + ((DbParameterReferenceExpression)e).ParameterName;
                case DbExpressionKind.Constant:
                    return Constant((DbConstantExpression)e);
                case DbExpressionKind.IsNull:
                    return "(" + Sql(((DbIsNullExpression)e).Argument) + " IS NULL)";
                case DbExpressionKind.And:
                    return Binary((DbBinaryExpression)e, "AND");
                case DbExpressionKind.Or:
                    return Binary((DbBinaryExpression)e, "OR");
                case DbExpressionKind.Equals:
                    return Binary((DbBinaryExpression)e, "=");
                default:
                    throw new NotSupportedException(e.ExpressionKind + " expressions are not supported");
            }
        }

        private string Binary(DbBinaryExpression e, string op)
        {
            return "(" + Sql(e.Left) + " " + op + " " + Sql(e.Right) + ")";
        }

        private string Constant(DbConstantExpression e)
        {
            if (e.Value is int)
                return Convert.ToString(e.Value, CultureInfo.InvariantCulture);
            var name = "p" + _command.Parameters.Count;
            _command.Parameters.Add(new NpgsqlParameter(name, e.Value));
            return "@" + name;
        }

        private string From(DbExpressionBinding input)
        {
            var scan = input.Expression as DbScanExpression;
            return (scan != null ? Table(scan) : "(" + Sql(input.Expression) + ")") + " AS " + Quote(input.VariableName);
        }

        private static string Columns(DbNewInstanceExpression row, Func<DbExpression, string> column)
        {
            var names = ((RowType)row.ResultType.EdmType).Properties.Select(p => p.Name);
            return string.Join(", ", row.Arguments.Zip(names, (a, n) => column(a) + " AS " + Quote(n)));
        }

        private static string Table(DbScanExpression scan)
        {
            var set = scan.Target;
            return Quote(set.Schema) + "." + Quote(set.Table);
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
