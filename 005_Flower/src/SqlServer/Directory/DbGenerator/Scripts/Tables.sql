-- Directory tables. Every entry is a row of DirectoryEntry; the root is the one row without a parent.
-- The kinds with their own fields keep them in a table named after the kind, keyed by DirectoryEntryId.

CREATE TABLE [dbo].[DirectoryEntry]
(
	[Id] bigint IDENTITY(/*--EntryIdStart--*/, /*--EntryIdStep--*/) NOT NULL CONSTRAINT [PK_DirectoryEntry] PRIMARY KEY,
	[ParentId] bigint NULL CONSTRAINT [FK_DirectoryEntry_Parent] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Name] nvarchar(256) NOT NULL,
	[Type] int NOT NULL,
	[CreatedOn] datetime NOT NULL,
	[UpdatedOn] datetime NOT NULL,
	CONSTRAINT [UQ_DirectoryEntry_ParentId_Name] UNIQUE ([ParentId], [Name])
);

CREATE TABLE [dbo].[AccessControlList]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [FK_AccessControlList_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Role] nvarchar(256) NOT NULL,
	[Permission] int NOT NULL
);

CREATE INDEX [IX_AccessControlList_DirectoryEntryId] ON [dbo].[AccessControlList] ([DirectoryEntryId]);

CREATE TABLE [dbo].[Assembly]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_Assembly] PRIMARY KEY CONSTRAINT [FK_Assembly_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Image] varbinary(MAX) NULL
);

CREATE TABLE [dbo].[Link]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_Link] PRIMARY KEY CONSTRAINT [FK_Link_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Target] nvarchar(MAX) NULL
);

CREATE TABLE [dbo].[Message]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_Message] PRIMARY KEY CONSTRAINT [FK_Message_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Data] varbinary(MAX) NULL,
	[DataFormat] int NULL
);

CREATE TABLE [dbo].[Process]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_Process] PRIMARY KEY CONSTRAINT [FK_Process_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Workflow] nvarchar(MAX) NULL
);

CREATE TABLE [dbo].[Processor]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_Processor] PRIMARY KEY CONSTRAINT [FK_Processor_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Configuration] varbinary(MAX) NULL,
	[ConfigurationFormat] int NULL
);

CREATE TABLE [dbo].[RoleUser]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [FK_RoleUser_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[UserName] nvarchar(256) NOT NULL
);

CREATE INDEX [IX_RoleUser_DirectoryEntryId] ON [dbo].[RoleUser] ([DirectoryEntryId]);

CREATE TABLE [dbo].[ServiceContainer]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_ServiceContainer] PRIMARY KEY CONSTRAINT [FK_ServiceContainer_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Configuration] varbinary(MAX) NULL,
	[ConfigurationFormat] int NULL
);

CREATE TABLE [dbo].[Set]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_Set] PRIMARY KEY CONSTRAINT [FK_Set_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[MessageType] nvarchar(MAX) NULL,
	[Capacity] int NULL
);

CREATE TABLE [dbo].[State]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_State] PRIMARY KEY CONSTRAINT [FK_State_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[Data] varbinary(MAX) NULL,
	[DataFormat] int NULL
);

CREATE TABLE [dbo].[Workflow]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [PK_Workflow] PRIMARY KEY CONSTRAINT [FK_Workflow_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[DefinitionType] nvarchar(MAX) NULL
);

CREATE TABLE [dbo].[WorkflowPreferredProcessor]
(
	[DirectoryEntryId] bigint NOT NULL CONSTRAINT [FK_WorkflowPreferredProcessor_DirectoryEntry] REFERENCES [dbo].[DirectoryEntry] ([Id]),
	[ProcessorName] nvarchar(256) NOT NULL
);

CREATE INDEX [IX_WorkflowPreferredProcessor_DirectoryEntryId] ON [dbo].[WorkflowPreferredProcessor] ([DirectoryEntryId]);
GO
