-- Database objects of Flower.SqlServer.StateService, the storage of the state service (Flower.StateService).
-- Run it in the state database; it may share a database with the directory and the queue.

CREATE TABLE [dbo].[ProcessState]
(
	[Id] uniqueidentifier NOT NULL CONSTRAINT [PK_ProcessState] PRIMARY KEY,
	[Pid] nvarchar(256) NOT NULL,
	[Data] varbinary(MAX) NOT NULL,
	[DataFormat] int NOT NULL,
	[Flags] int NOT NULL,
	[ArrivedOn] datetime NOT NULL
);

CREATE INDEX [IX_ProcessState_Pid] ON [dbo].[ProcessState] ([Pid], [ArrivedOn]);
GO

-- Stores a state; a state saved again under the same id is replaced.
CREATE PROCEDURE [dbo].[Save]
	@Id uniqueidentifier,
	@Data varbinary(MAX),
	@DataFormat int,
	@Pid nvarchar(256),
	@ArrivedOn datetime,
	@Flags int
AS
BEGIN
	SET NOCOUNT ON;
	SET XACT_ABORT ON;

	UPDATE [dbo].[ProcessState]
	SET [Data] = @Data, [DataFormat] = @DataFormat, [Pid] = @Pid, [ArrivedOn] = @ArrivedOn, [Flags] = @Flags
	WHERE [Id] = @Id;

	IF @@ROWCOUNT = 0
		INSERT INTO [dbo].[ProcessState] ([Id], [Pid], [Data], [DataFormat], [Flags], [ArrivedOn])
		VALUES (@Id, @Pid, @Data, @DataFormat, @Flags, @ArrivedOn);
END
GO

CREATE PROCEDURE [dbo].[Delete]
	@Id uniqueidentifier
AS
BEGIN
	SET NOCOUNT ON;

	DELETE FROM [dbo].[ProcessState] WHERE [Id] = @Id;
END
GO

-- The state of the process that arrived last; no row when there is none.
CREATE PROCEDURE [dbo].[GetLatestState]
	@Pid nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON;

	SELECT TOP (1) [Id], [Pid], [Data], [DataFormat], [Flags], [ArrivedOn]
	FROM [dbo].[ProcessState]
	WHERE [Pid] = @Pid
	ORDER BY [ArrivedOn] DESC;
END
GO

CREATE PROCEDURE [dbo].[GetAllStates]
AS
BEGIN
	SET NOCOUNT ON;

	SELECT [Id], [Pid], [Data], [DataFormat], [Flags], [ArrivedOn]
	FROM [dbo].[ProcessState]
	ORDER BY [ArrivedOn];
END
GO

CREATE PROCEDURE [dbo].[UpdateFlags]
	@Id uniqueidentifier,
	@Flags int
AS
BEGIN
	SET NOCOUNT ON;

	UPDATE [dbo].[ProcessState] SET [Flags] = @Flags WHERE [Id] = @Id;
END
GO
