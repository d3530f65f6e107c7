-- The tests' rows for the metadata database of sql/metadata.sql
INSERT INTO [meta].[dim_server] ([server_name], [server_type], [comments]) VALUES
    ('beta', 'SQL Server', 'the "main" box'), ('alpha', 'SQL Server', 'first'), ('O''Neil', 'SQL Server', NULL);
INSERT INTO [meta].[dim_database] ([server_name], [database_name], [extract_metadata], [staging_database]) VALUES
    ('beta', 'sales', 'Y', 'N'), ('alpha', 'stage', 'Y', 'Y'), ('alpha', 'archive', 'N', 'N'), ('alpha', 'hr', 'Y', 'N'), ('beta', 'flags', 'N', 'N');
INSERT INTO [meta].[dim_table] ([server_name], [database_name], [table_schema], [table_name], [table_type], [has_identity], [has_primary_key], [enable_change_tracking], [insert_date], [update_date]) VALUES
    ('alpha', 'hr', 'dbo', 'staff', 'BASE TABLE', 'Y', 'Y', 'N', '2026-11-02', NULL),
    ('alpha', 'hr', 'dbo', 'teams', 'BASE TABLE', 'N', 'Y', 'N', '2026-11-02', '2026-11-20'),
    ('beta', 'sales', 'dbo', 'customers', 'BASE TABLE', 'Y', 'Y', 'N', '2026-11-20', NULL),
    ('alpha', 'hr', 'pay', 'grades', 'BASE TABLE', 'N', 'N', 'N', '2026-11-05', NULL),
    ('beta', 'sales', 'dbo', 'orders', 'BASE TABLE', 'Y', 'Y', 'N', '2026-11-05', NULL);
INSERT INTO [meta].[dim_column] ([server_name], [database_name], [table_schema], [table_name], [column_name], [ordinal_position], [data_type], [is_nullable], [merge_type], [insert_date], [update_date]) VALUES
    ('alpha', 'hr', 'dbo', 'staff', 'name', 2, 'nvarchar', 'YES', NULL, '2026-11-02', NULL),
    ('alpha', 'hr', 'dbo', 'staff', 'staff_id', 1, 'int', 'NO', NULL, '2026-11-02', NULL),
    ('alpha', 'hr', 'dbo', 'staff', 'hired', 3, 'date', 'YES', NULL, '2026-11-02', '2026-11-05'),
    ('beta', 'sales', 'dbo', 'orders', 'order_id', 1, 'int', 'NO', NULL, '2026-11-05', NULL)
GO
