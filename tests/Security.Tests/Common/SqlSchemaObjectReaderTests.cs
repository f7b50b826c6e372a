using Common.Data;

using Xunit;

namespace Security.Tests.Common
{
    public class SqlSchemaObjectReaderTests
    {
        [Theory]
        [InlineData("/* tracking */\ncreate table appschemaversion (app varchar(64))", SqlSchemaObjectType.table, "appschemaversion", "(app varchar(64))")]
        [InlineData("CREATE OR ALTER PROCEDURE P_Read @a int AS SELECT @a", SqlSchemaObjectType.procedure, "P_Read", "@a int AS SELECT @a")]
        public void ReadsTypeNameAndTheTextAfterTheName(string sql, SqlSchemaObjectType type, string name, string tail)
        {
            var so = new SqlSchemaObjectReader().Read(sql);
            Assert.Equal((type, name, tail), (so.ObjectType, so.Name, so.SQL));
            Assert.NotEqual(so.Checksum, new SqlSchemaObjectReader().Read(sql + " ").Checksum);
        }

        [Fact]
        public void AnythingButCreateIsRejected()
        {
            Assert.Throws<SqlSchemaException>(() => new SqlSchemaObjectReader().Read("drop table t"));
        }
    }
}
