		INSERT INTO [dbo].[RoleUser] ([DirectoryEntryId], [UserName])
		SELECT @NewId, [Value] FROM @Users;
