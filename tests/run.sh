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
# Mono 的 System.Web.Http.SelfHost 启动时偶发竞争（BeginAcceptChannel 空引用），全部测试因此失败时重跑，最多三次。
for try in 1 2 3; do
  TZ=Asia/Shanghai xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/MES.Tests.dll 2>&1 | tee tests/bin/xunit.log
  [ "${PIPESTATUS[0]}" = 0 ] && exit 0
  grep -q BeginAcceptChannel tests/bin/xunit.log || exit 1
done
exit 1
