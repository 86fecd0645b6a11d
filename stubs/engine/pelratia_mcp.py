"""Stand-in for the engine's MCP server (engine/pelratia_mcp.py), which is not in this repository.

The app only names this file: in the .mcpb bundle it writes and in the config snippet it shows. It is
here so that the app finds it (AIConnect.Current). Running it says so on stderr and exits 1.
"""
import sys

if __name__ == "__main__":
    print("pelratia_mcp.py: a stand-in, there is no MCP server here", file=sys.stderr)
    sys.exit(1)
