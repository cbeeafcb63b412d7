-- Database objects of Flower.SqlServer.QueueService. Run it in the queue database.
-- It may share a database with the directory or the state store; run the directory script first then,
-- since the table types here are created only when missing.

IF TYPE_ID(N'dbo.TNVarcharSet') IS NULL
	CREATE TYPE [dbo].[TNVarcharSet] AS TABLE ([Value] nvarchar(MAX) NULL);

IF TYPE_ID(N'dbo.TUniqueIdentifierSet') IS NULL
	CREATE TYPE [dbo].[TUniqueIdentifierSet] AS TABLE ([Value] uniqueidentifier NULL);

CREATE TYPE [dbo].[TMessageRow] AS TABLE
(
	[Id] uniqueidentifier NOT NULL,
	[Recipient] nvarchar(256) NOT NULL,
	[Data] varbinary(MAX) NOT NULL,
	[DataFormat] int NOT NULL,
	[PutOn] datetime NOT NULL
);

CREATE TYPE [dbo].[TWaiterRow] AS TABLE
(
	[Recipient] nvarchar(256) NOT NULL,
	[WaiterId] nvarchar(256) NOT NULL
);
GO

-- Messages in arrival order (Seq) per recipient.
CREATE TABLE [dbo].[QueueMessage]
(
	[Seq] bigint IDENTITY(1, 1) NOT NULL CONSTRAINT [PK_QueueMessage] PRIMARY KEY,
	[Id] uniqueidentifier NOT NULL CONSTRAINT [UQ_QueueMessage_Id] UNIQUE,
	[Recipient] nvarchar(256) NOT NULL,
	[Data] varbinary(MAX) NOT NULL,
	[DataFormat] int NOT NULL,
	[PutOn] datetime NOT NULL
);

CREATE INDEX [IX_QueueMessage_Recipient] ON [dbo].[QueueMessage] ([Recipient], [Seq]);

-- Processes waiting for a message of a recipient, in the order they began to wait.
CREATE TABLE [dbo].[QueueWaiter]
(
	[Seq] bigint IDENTITY(1, 1) NOT NULL CONSTRAINT [PK_QueueWaiter] PRIMARY KEY,
	[Recipient] nvarchar(256) NOT NULL,
	[WaiterId] nvarchar(256) NOT NULL
);

CREATE INDEX [IX_QueueWaiter_Recipient] ON [dbo].[QueueWaiter] ([Recipient], [Seq]);
GO

-- Stores a message and returns the id of the first process waiting on the recipient, taking it off the
-- waiters; no row when nobody waits.
CREATE PROCEDURE [dbo].[Enqueue]
	@Id uniqueidentifier,
	@Recipient nvarchar(256),
	@Data varbinary(MAX),
	@DataFormat int
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	INSERT INTO [dbo].[QueueMessage] ([Id], [Recipient], [Data], [DataFormat], [PutOn])
	VALUES (@Id, @Recipient, @Data, @DataFormat, GETDATE());

	WITH [FirstWaiter] AS
	(
		SELECT TOP (1) [WaiterId]
		FROM [dbo].[QueueWaiter] WITH (UPDLOCK, ROWLOCK)
		WHERE [Recipient] = @Recipient
		ORDER BY [Seq]
	)
	DELETE FROM [FirstWaiter]
	OUTPUT deleted.[WaiterId];
END
GO

-- Takes the oldest message of the recipient (Data, DataFormat). With none, the waiter is put on the
-- recipient's waiters (once) and no row is returned.
CREATE PROCEDURE [dbo].[Dequeue]
	@Recipient nvarchar(256),
	@WaiterId nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	WITH [FirstMessage] AS
	(
		SELECT TOP (1) [Data], [DataFormat]
		FROM [dbo].[QueueMessage] WITH (UPDLOCK, ROWLOCK)
		WHERE [Recipient] = @Recipient
		ORDER BY [Seq]
	)
	DELETE FROM [FirstMessage]
	OUTPUT deleted.[Data], deleted.[DataFormat];

	IF @@ROWCOUNT = 0
		AND NOT EXISTS (SELECT 1 FROM [dbo].[QueueWaiter] WHERE [Recipient] = @Recipient AND [WaiterId] = @WaiterId)
		INSERT INTO [dbo].[QueueWaiter] ([Recipient], [WaiterId]) VALUES (@Recipient, @WaiterId);
END
GO

-- Recipients holding messages or waiters, by name; @Limit of them from position @Start (0-based).
CREATE PROCEDURE [dbo].[GetRecipients]
	@Start bigint,
	@Limit bigint
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [Recipient]
	FROM
	(
		SELECT [Recipient], ROW_NUMBER() OVER (ORDER BY [Recipient]) - 1 AS [N]
		FROM
		(
			SELECT [Recipient] FROM [dbo].[QueueMessage]
			UNION
			SELECT [Recipient] FROM [dbo].[QueueWaiter]
		) recipients
	) numbered
	WHERE [N] >= @Start AND [N] < @Start + @Limit
	ORDER BY [N];
END
GO

CREATE PROCEDURE [dbo].[GetMessagesById]
	@Ids [dbo].[TUniqueIdentifierSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [Id], [Data], [DataFormat], [PutOn], [Recipient]
	FROM [dbo].[QueueMessage]
	WHERE [Id] IN (SELECT [Value] FROM @Ids)
	ORDER BY [Seq];
END
GO

-- Messages of the given recipients (of all when none is given) put on from @Start and before @End;
-- a NULL bound is left open.
CREATE PROCEDURE [dbo].[GetMessagesByRecipient]
	@Recipients [dbo].[TNVarcharSet] READONLY,
	@Start datetime,
	@End datetime
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [Id], [Data], [DataFormat], [PutOn], [Recipient]
	FROM [dbo].[QueueMessage]
	WHERE (NOT EXISTS (SELECT 1 FROM @Recipients) OR [Recipient] IN (SELECT [Value] FROM @Recipients))
		AND (@Start IS NULL OR [PutOn] >= @Start)
		AND (@End IS NULL OR [PutOn] < @End)
	ORDER BY [Recipient], [Seq];
END
GO

CREATE PROCEDURE [dbo].[GetWaitersByRecipient]
	@Recipients [dbo].[TNVarcharSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [WaiterId], [Recipient]
	FROM [dbo].[QueueWaiter]
	WHERE [Recipient] IN (SELECT [Value] FROM @Recipients)
	ORDER BY [Recipient], [Seq];
END
GO

CREATE PROCEDURE [dbo].[ImportRecipients]
	@Messages [dbo].[TMessageRow] READONLY,
	@Waiters [dbo].[TWaiterRow] READONLY
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	INSERT INTO [dbo].[QueueMessage] ([Id], [Recipient], [Data], [DataFormat], [PutOn])
	SELECT [Id], [Recipient], [Data], [DataFormat], [PutOn] FROM @Messages ORDER BY [PutOn];

	INSERT INTO [dbo].[QueueWaiter] ([Recipient], [WaiterId])
	SELECT [Recipient], [WaiterId] FROM @Waiters;
END
GO

CREATE PROCEDURE [dbo].[RemoveMessages]
	@Ids [dbo].[TUniqueIdentifierSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;

	DELETE FROM [dbo].[QueueMessage] WHERE [Id] IN (SELECT [Value] FROM @Ids);
END
GO

-- Removes the messages and the waiters of the recipients.
CREATE PROCEDURE [dbo].[RemoveRecipients]
	@Recipients [dbo].[TNVarcharSet] READONLY
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	DELETE FROM [dbo].[QueueMessage] WHERE [Recipient] IN (SELECT [Value] FROM @Recipients);

	DELETE FROM [dbo].[QueueWaiter] WHERE [Recipient] IN (SELECT [Value] FROM @Recipients);
END
GO
