-- The metadata database of Back end (sqlcmd -i sql/metadata.sql). [dbo].[application_error_log] is made by ErrorLogController.
CREATE SCHEMA [meta]
GO
CREATE TABLE [meta].[dim_server] (
    [server_name] [nvarchar](128) NOT NULL,
    [server_type] [nvarchar](128) NOT NULL,
    [comments] [nvarchar](max) NULL
)
GO
CREATE TABLE [meta].[dim_database] (
    [server_name] [nvarchar](128) NOT NULL,
    [database_name] [nvarchar](128) NOT NULL,
    [extract_metadata] [nvarchar](1) NOT NULL,
    [staging_database] [nvarchar](1) NOT NULL
)
GO
CREATE TABLE [meta].[dim_table] (
    [server_name] [nvarchar](128) NOT NULL,
    [database_name] [nvarchar](128) NOT NULL,
    [table_schema] [nvarchar](128) NOT NULL,
    [table_name] [nvarchar](128) NOT NULL,
    [table_type] [nvarchar](20) NOT NULL,
    [has_identity] [nvarchar](1) NOT NULL,
    [has_primary_key] [nvarchar](1) NOT NULL,
    [enable_change_tracking] [nvarchar](1) NOT NULL,
    [insert_date] [date] NOT NULL,
    [update_date] [date] NULL
)
GO
CREATE TABLE [meta].[dim_column] (
    [server_name] [nvarchar](128) NOT NULL,
    [database_name] [nvarchar](128) NOT NULL,
    [table_schema] [nvarchar](128) NOT NULL,
    [table_name] [nvarchar](128) NOT NULL,
    [column_name] [nvarchar](128) NOT NULL,
    [ordinal_position] [int] NOT NULL,
    [data_type] [nvarchar](128) NOT NULL,
    [is_nullable] [nvarchar](3) NOT NULL,
    [merge_type] [nvarchar](128) NULL,
    [insert_date] [date] NOT NULL,
    [update_date] [date] NULL
)
GO
CREATE FUNCTION [dbo].[get all insert and update dates] ()
RETURNS TABLE
AS
RETURN
(
    SELECT [insert_date] AS [Date] FROM [meta].[dim_table]
    UNION SELECT [update_date] FROM [meta].[dim_table] WHERE [update_date] IS NOT NULL
    UNION SELECT [insert_date] FROM [meta].[dim_column]
    UNION SELECT [update_date] FROM [meta].[dim_column] WHERE [update_date] IS NOT NULL
)
GO
CREATE FUNCTION [dbo].[get all table changes by dates] (@date date)
RETURNS TABLE
AS
RETURN
(
    SELECT [server_name] AS [Server Name], [database_name] AS [Database Name], [table_schema] AS [Table Schema], [table_name] AS [Table Name], [insert_date] AS [Insert Date], [update_date] AS [Update Date]
    FROM [meta].[dim_table]
    WHERE [insert_date] = @date OR [update_date] = @date
)
GO
CREATE FUNCTION [dbo].[get all column changes by date] (@date date)
RETURNS TABLE
AS
RETURN
(
    SELECT [server_name] AS [Server Name], [database_name] AS [Database Name], [table_schema] AS [Table Schema], [table_name] AS [Table Name], [column_name] AS [Column Name], [data_type] AS [Data Type], [insert_date] AS [Insert Date], [update_date] AS [Update Date]
    FROM [meta].[dim_column]
    WHERE [insert_date] = @date OR [update_date] = @date
)
GO
