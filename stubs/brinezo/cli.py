"""Stands in for the BrineZo tools' command line (brinezo.cli), written from what the program's
RecipeTools sends and reads, and holding only that. RecipeTools runs `python3 -E -c BOOTSTRAP
ARGS...`, the bootstrap calling main(ARGS) and exiting with its result:

  recipes --json          the bundled recipes as {"recipes": [{"name", "installed", "running",
                          "state", "startsAtSignIn", "signInSkipped"}]}, state one of RunStates
  install NAME            installs the recipe and starts it (Install, and Start for an installed one)
  stop NAME               stops it; refused when it isn't running
  uninstall NAME          stops it, stops it starting at sign-in, deletes its settings file;
                          refused when it is neither installed nor running
  autostart NAME on|off   whether it starts at sign-in; refused when it isn't installed

Exit codes as RecipeTools reads them: 0 done, 1 refused (it then shows the row's failure text),
2 a command this stand-in doesn't know (RecipeTools reads 2 as tools too old for its buttons).
There is no recipe process: each recipe's installed, running and starts-at-sign-in are kept in
brinezo-plugins/standin-recipes.json in the user's local app data, and its state is worked out
from them. Install writes the settings file where RecipeTools.SettingsFile looks,
brinezo-plugins/recipes/NAME.json there, if none is there yet; uninstall deletes it.
"""
import json
import os
import sys

# RecipeTools.Bundled's names: the only ones it sends.
BUNDLED = ("focus_timer", "stream_status", "game_state", "vibe_meter")
FLAGS = ("installed", "running", "startsAtSignIn")


def plugins_folder():
    """brinezo-plugins in the user's local app data, found as .NET finds LocalApplicationData."""
    base = (os.environ.get("LOCALAPPDATA") or os.environ.get("XDG_DATA_HOME")
            or os.path.join(os.path.expanduser("~"), ".local", "share"))
    return os.path.join(base, "brinezo-plugins")


def state_file():
    return os.path.join(plugins_folder(), "standin-recipes.json")


def settings_file(name):
    return os.path.join(plugins_folder(), "recipes", name + ".json")


def load():
    """Each bundled recipe's flags; a missing or unreadable file is a machine with none installed."""
    try:
        with open(state_file(), encoding="utf-8") as f:
            saved = json.load(f)
    except (OSError, ValueError):
        saved = {}
    if not isinstance(saved, dict):
        saved = {}
    recipes = {}
    for name in BUNDLED:
        entry = saved.get(name) if isinstance(saved.get(name), dict) else {}
        recipes[name] = {flag: entry.get(flag) is True for flag in FLAGS}
    return recipes


def save(recipes):
    # Written aside and renamed, so a list read at the same moment sees the old or the new file.
    os.makedirs(plugins_folder(), exist_ok=True)
    temp = state_file() + ".tmp"
    with open(temp, "w", encoding="utf-8") as f:
        json.dump(recipes, f, indent=2)
    os.replace(temp, state_file())


def run_state(flags):
    if flags["running"]:
        return "running"
    return "stopped" if flags["installed"] else "not_running"


def refuse(message):
    print("brinezo: " + message, file=sys.stderr)
    return 1


def main(argv):
    args = list(argv)
    recipes = load()
    if args == ["recipes", "--json"]:
        print(json.dumps({"recipes": [
            {"name": name, "installed": flags["installed"], "running": flags["running"],
             "state": run_state(flags), "startsAtSignIn": flags["startsAtSignIn"],
             "signInSkipped": False}
            for name, flags in recipes.items()]}))
        return 0
    known = (len(args) == 2 and args[0] in ("install", "stop", "uninstall")
             or len(args) == 3 and args[0] == "autostart" and args[2] in ("on", "off"))
    if not known:
        print("usage: brinezo recipes --json | install|stop|uninstall NAME | autostart NAME on|off",
              file=sys.stderr)
        return 2
    command, name = args[0], args[1]
    if name not in recipes:
        return refuse(name + " is not a bundled recipe")
    flags = recipes[name]
    if command == "install":
        settings = settings_file(name)
        if not os.path.exists(settings):
            os.makedirs(os.path.dirname(settings), exist_ok=True)
            with open(settings, "w", encoding="utf-8") as f:
                json.dump({"recipe": name}, f, indent=2)
                f.write("\n")
        flags["installed"] = flags["running"] = True
        print("brinezo: installed and started " + name)
    elif command == "stop":
        if not flags["running"]:
            return refuse(name + " isn't running")
        flags["running"] = False
        print("brinezo: stopped " + name)
    elif command == "uninstall":
        if not flags["installed"] and not flags["running"]:
            return refuse(name + " isn't installed")
        try:
            os.remove(settings_file(name))
        except FileNotFoundError:
            pass
        recipes[name] = {flag: False for flag in FLAGS}
        print("brinezo: removed " + name)
    else:
        if not flags["installed"]:
            return refuse(name + " isn't installed")
        flags["startsAtSignIn"] = args[2] == "on"
        print("brinezo: " + name + (" starts" if args[2] == "on" else " doesn't start") + " at sign-in")
    save(recipes)
    return 0
