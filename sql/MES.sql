-- MES 数据库：程序用到的表与存储过程，附示例工位。
-- 由 SQL Server 替身（stubs/SqlServer）启动时执行：表为 SQLite 语法，
-- 存储过程写作 “CREATE PROCEDURE [名] AS 过程体 GO”，过程体是用 @参数 的 SQLite SQL；
-- OUTPUT 参数取过程体最后一个结果行中同名列的值。

-- 工位（线体类型：1 普通，2 库位，3 磨合库位，空为普通）
CREATE TABLE [MES_计划BOM_工位与名称] (
    [工位号] NVARCHAR(20) PRIMARY KEY,
    [工位代码] NVARCHAR(10),
    [工位名称] NVARCHAR(50),
    [PLC] NVARCHAR(50),
    [PLC代码] NVARCHAR(20),
    [线体类型] NVARCHAR(10),
    [是否启用MES] INT
);
INSERT INTO [MES_计划BOM_工位与名称] VALUES
    ('OP010', '10', '缸体上线', '127.0.0.1', 'DB10', '1', 1),
    ('OP020', '20', '曲轴装配', '127.0.0.1', 'DB20', NULL, 1),
    ('OP030', '30', '缓存库位', '127.0.0.1', 'DB30', '2', 1),
    ('OP040', '40', '气密检测', '127.0.0.1', 'DB40', '', 1),
    ('OP050', '50', '磨合库位', '127.0.0.1', 'DB50', '3', 1),
    ('OP060', '60', '热试', '127.0.0.1', 'DB60', '1', 0),
    ('OP070', '70', '成品库位', '127.0.0.1', 'DB70', '2', 0);

-- 信号配置（由 MES_CONF 从信号配置表写入；type = 9 为报警变量）
CREATE TABLE [MES_基本变量_原始数据] (
    [是否启用] INT,
    [TagID] NVARCHAR(100),
    [地址] NVARCHAR(50),
    [工位号] NVARCHAR(20),
    [数据来源] NVARCHAR(50),
    [IP] NVARCHAR(50),
    [DbName] NVARCHAR(20),
    [监控组] NVARCHAR(50),
    [type] INT
);

CREATE TABLE [MES_基本变量设备类型对应表] (
    [是否启用] INT,
    [设备类型] NVARCHAR(50),
    [监控组] NVARCHAR(50)
);

-- IOT 接口交互日志
CREATE TABLE [接口_IOT接口交互日志] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [接口地址] NVARCHAR(200),
    [接口类型] INT,
    [请求内容] NVARCHAR,
    [请求时间] NVARCHAR(30)
);

-- 检测数据：索引（表头，合格标志 1-OK 2-NG）与检测项
CREATE TABLE [测量数据合格索引] (
    [Id_tagCF] INTEGER PRIMARY KEY AUTOINCREMENT,
    [EngineID] NVARCHAR(20),
    [工位号] NVARCHAR(20),
    [操作者工号] NVARCHAR(32),
    [扫码时间] NVARCHAR(20),
    [合格标志] INT,
    [记录时间] DATETIME DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE [测量数据合格] (
    [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
    [Id_tagCF] INT,
    [EngineID] NVARCHAR(20),
    [TagID] NVARCHAR(20),
    [TagValue] NVARCHAR(20),
    [IsGoodBad] INT,
    [工位号] NVARCHAR(20),
    [理论值] NVARCHAR(20),
    [上限值] NVARCHAR(20),
    [下限值] NVARCHAR(20),
    [测量项目] NVARCHAR(50),
    [测量单位] NVARCHAR(10)
);
GO

CREATE PROCEDURE [接口_IOT接口交互日志_请求记录] AS
INSERT INTO [接口_IOT接口交互日志] ([接口地址], [接口类型], [请求内容], [请求时间])
VALUES (@接口地址, @接口类型, @请求内容, @请求时间);
GO

-- OUTPUT @Id_tagCF：新增索引的 Id
CREATE PROCEDURE [测量数据合格索引_增加_测试设备] AS
INSERT INTO [测量数据合格索引] ([EngineID], [工位号], [操作者工号], [扫码时间], [合格标志])
VALUES (@EngineID, @工位号, @操作者工号, @扫码时间, @合格标志);
SELECT last_insert_rowid() AS [Id_tagCF];
GO

CREATE PROCEDURE [测量数据合格_增加_测试设备] AS
INSERT INTO [测量数据合格] ([Id_tagCF], [EngineID], [TagID], [TagValue], [IsGoodBad], [工位号], [理论值], [上限值], [下限值], [测量项目], [测量单位])
VALUES (@Id_tagCF, @EngineID, @TagID, @TagValue, @IsGoodBad, @工位号, @理论值, @上限值, @下限值, @测量项目, @测量单位);
GO

CREATE PROCEDURE [ALDETOR_测量数据合格_查询测试次数_测试设备] AS
SELECT COUNT(CASE WHEN [合格标志] = 1 THEN 1 END) AS [OK], COUNT(CASE WHEN [合格标志] = 2 THEN 1 END) AS [NG]
FROM [测量数据合格索引] WHERE [EngineID] = @EngineID AND [工位号] = @工位号;
GO

-- 工位工作是否完成：该发动机在该工位的检测数据已保存为 1
CREATE PROCEDURE [MES_工位工作完成_查询] AS
SELECT CASE WHEN COUNT(*) > 0 THEN 1 ELSE 0 END AS [result],
       @工位号 || ' 发动机 ' || @EngineID || CASE WHEN COUNT(*) > 0 THEN ' 检测数据已保存' ELSE ' 检测数据未保存' END AS [msg]
FROM [测量数据合格] WHERE [EngineID] = @EngineID AND [工位号] = @工位号;
GO

-- 报警点位：监控组为“报警”的信号各生成一条 type = 9 的报警变量，返回各工位生成数量
CREATE PROCEDURE [MES_基本变量_原始数据_报警数据_增加] AS
DELETE FROM [MES_基本变量_原始数据] WHERE [type] = 9;
INSERT INTO [MES_基本变量_原始数据] ([是否启用], [TagID], [地址], [工位号], [数据来源], [IP], [DbName], [监控组], [type])
SELECT [是否启用], [TagID] || '_报警', [地址], [工位号], [数据来源], [IP], [DbName], [监控组], 9
FROM [MES_基本变量_原始数据] WHERE [监控组] LIKE '报警%';
SELECT [工位号], COUNT(*) AS [生成数量] FROM [MES_基本变量_原始数据] WHERE [type] = 9 GROUP BY [工位号] ORDER BY [工位号];
GO
