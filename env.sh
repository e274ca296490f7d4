# Sourced before a run (`source env.sh`): the environment that stands in for the Windows host.
# Scratch folders, the Windows folders among them, and Mono's registry live under $TELVINO_RUN
# (default /tmp/telvino).
telvino_root=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export TELVINO_RUN=${TELVINO_RUN:-/tmp/telvino}
export MONO_IOMAP=all
export WINDIR=$telvino_root/stubs/windows
export PATH=$telvino_root/stubs/bin:$telvino_root/.tools:$PATH
export MONO_REGISTRY_PATH=$TELVINO_RUN/registry
export ProgramFiles=$TELVINO_RUN/ProgramFiles
export windir=$TELVINO_RUN/Windows SystemDrive=$TELVINO_RUN/C PROCESSOR_ARCHITECTURE=amd64
export TEMP=$TELVINO_RUN/temp
export TERMINAL_SESSIONS_FILE=$TELVINO_RUN/sessions.txt
export SHUTDOWN_LOG=$TELVINO_RUN/shutdown.log
export DPAGENT_LOG=$TELVINO_RUN/dpagent.log
export WMI_LOG=$TELVINO_RUN/wmi.log WIN32_LOG=$TELVINO_RUN/win32.log
# The Qemu guest agent, so that the agent reads its values from its own registry key.
mkdir -p "$ProgramFiles/Qemu-ga" "$TEMP" && touch "$ProgramFiles/Qemu-ga/qemu-ga.exe"
mkdir -p "$windir/system32/config/systemprofile"
# The manager's address (this machine) and this desktop's instance id, where the agent reads them,
# and the system's profile in the profile list, as every Windows has it.
[ -e "$MONO_REGISTRY_PATH" ] || csharp -e 'var key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Telvino\Agent";
Microsoft.Win32.Registry.SetValue(key, "serverip", "127.0.0.1");
Microsoft.Win32.Registry.SetValue(key, "jieyuninstanceid", "telvino-desk-0001");
Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\S-1-5-18",
    "ProfileImagePath", System.Environment.GetEnvironmentVariable("windir") + "/system32/config/systemprofile");' </dev/null
