		DELETE FROM [dbo].[RoleUser] WHERE [DirectoryEntryId] = @NewId;

		INSERT INTO [dbo].[RoleUser] ([DirectoryEntryId], [UserName])
		SELECT @NewId, [Value] FROM @Users;
