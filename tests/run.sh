#!/usr/bin/env bash
# 构建并运行全部测试：启动 SQL Server 替身（测试后停止），在 Xvfb 下用 Mono 运行 xunit（时区为产线所在的 UTC+8）。
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/SqlServer -o stubs/SqlServer/bin/out
dotnet build tests
dotnet stubs/SqlServer/bin/out/SqlServer.dll 1433 sql/MES.sql &
server=$!
trap 'kill $server' EXIT
until nc -z 127.0.0.1 1433; do sleep 0.2; done
TZ=Asia/Shanghai xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/MES.Tests.dll
