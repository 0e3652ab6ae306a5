#!/bin/bash
# Builds the plug-in, the stand-ins (stubs/), the example host and the tests, then runs the tests under Mono.
# The xunit results are written to TestResults/results.xml.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build examples/SmartClientHost -nologo -clp:ErrorsOnly
dotnet build tests/OverlayRuleAndMetadata.Tests -nologo -clp:ErrorsOnly
mkdir -p TestResults
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cd tests/OverlayRuleAndMetadata.Tests/bin/Debug/net48
xvfb-run -a mono "$runner" OverlayRuleAndMetadata.Tests.dll -noshadow -parallel none -xml ../../../../../TestResults/results.xml
