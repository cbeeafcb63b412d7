-- Table types of the list parameters (Flower.SqlServer.SqlCommandBuilder) and of the access control list.

CREATE TYPE [dbo].[TIntSet] AS TABLE ([Value] int NULL);
CREATE TYPE [dbo].[TBigIntSet] AS TABLE ([Value] bigint NULL);
CREATE TYPE [dbo].[TNVarcharSet] AS TABLE ([Value] nvarchar(MAX) NULL);
CREATE TYPE [dbo].[TUniqueIdentifierSet] AS TABLE ([Value] uniqueidentifier NULL);
CREATE TYPE [dbo].[TAccessControlList] AS TABLE ([Role] nvarchar(256) NOT NULL, [Permission] int NOT NULL);
GO
