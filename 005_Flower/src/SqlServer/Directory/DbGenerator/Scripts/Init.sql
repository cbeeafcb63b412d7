-- The root and the standard folders and roles; /adm names the first member of the Administrator role.
DECLARE @DefaultAdmin nvarchar(256), @Now datetime, @RootId bigint, @SetsId bigint, @RolesId bigint, @AdministratorId bigint;

SET @DefaultAdmin = N'/*--DefaultAdmin--*/';
SET @Now = GETDATE();

INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (NULL, N'', 2, @Now, @Now);
SET @RootId = SCOPE_IDENTITY();

INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RootId, N'Assemblies', 2, @Now, @Now);
INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RootId, N'Services', 2, @Now, @Now);
INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RootId, N'Workflows', 2, @Now, @Now);
INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RootId, N'Processes', 2, @Now, @Now);
INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RootId, N'Processors', 2, @Now, @Now);

INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RootId, N'Sets', 2, @Now, @Now);
SET @SetsId = SCOPE_IDENTITY();

INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@SetsId, N'Local', 2, @Now, @Now);
INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@SetsId, N'Shared', 2, @Now, @Now);

INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RootId, N'Roles', 2, @Now, @Now);
SET @RolesId = SCOPE_IDENTITY();

INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RolesId, N'Application', 64, @Now, @Now);
INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RolesId, N'Processor', 64, @Now, @Now);

INSERT INTO [dbo].[DirectoryEntry] ([ParentId], [Name], [Type], [CreatedOn], [UpdatedOn]) VALUES (@RolesId, N'Administrator', 64, @Now, @Now);
SET @AdministratorId = SCOPE_IDENTITY();

IF @DefaultAdmin <> N''
	INSERT INTO [dbo].[RoleUser] ([DirectoryEntryId], [UserName]) VALUES (@AdministratorId, @DefaultAdmin);
GO
