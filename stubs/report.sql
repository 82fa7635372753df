-- Stand-in for the host's OLE DB database: schema and a few rows, built by src/DataToExcel.csproj
-- into report.db in the output folder with sqlite3 (the shipped setdb.ini names it).
create table bgset (数据表 text, 报表标题 text, 表格编号 text);
insert into bgset values ('费用明细', '工程费用明细表', 'A.1');

create table xtbl (项目编号 text, 变量 text, 编号 integer, 值 text);
insert into xtbl values ('P001', 'T', 21, '2.5');
insert into xtbl values ('P001', 'T', 29, '3');
insert into xtbl values ('P002', 'T', 21, '7');
insert into xtbl values ('P002', 'T', 29, '0');

create table 费用明细 (项目编号 text, 序号 integer, 名称 text, 编码 text, 数量 double, 单价 double, 备注 text);
insert into 费用明细 values ('P001', 1, '土方开挖', '1001', 120.5, 10, '人工');
insert into 费用明细 values ('P001', 2, '混凝土浇筑', '1002', 0, 300, '');
insert into 费用明细 values ('P001', 3, '钢筋制作', 'G-3', 8, 4200, '含损耗');
insert into 费用明细 values ('P002', 1, '其他项目', '2001', 5, 99, '另一项目');
