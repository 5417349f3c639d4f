#!/usr/bin/env python3
"""Lists the resource keys the app's code and XAML look up against the keys its dictionaries define.

Run from the repo root:  python3 tools/resource_keys.py [--list]
Used keys come from MelsaVel/src (C# and XAML, XAML held in C# strings included):
  strings   "key".Localized(), Localizer.Localized("key"), SetLocalized{Text,Content,Header}("key"),
            literals shaped like keys in a file that localizes keys held in variables,
            {l:Localized key}, TitleResourceKey = "key", and {DynamicResource key} /
            SetResourceReference(..., "key") on text properties;
  others    {StaticResource key}, {DynamicResource key}, FindResource/TryFindResource("key"),
            SetResourceReference(..., "key"), DynamicResourceExtension("key"), and literals named
            like resources (...Brush, ...Icon, ...DrawingImage, ...Margin) or assigned to a
            ...ResourceKey / ...Icon constant.
Defined keys: x:Key of Theme/**/*.xaml, Icons/*.xaml and of the page's own XAML.
Prints the used keys that no dictionary defines (strings against en-US, the rest against the theme
dictionaries) and exits 1 when there are any.
"""
import os
import re
import sys

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "MelsaVel")
SRC = os.path.join(ROOT, "src")

IDENT = r"[A-Za-z_][A-Za-z0-9_\-]*"
RESOURCE_SUFFIX = re.compile(r"^[A-Za-z][A-Za-z0-9_]*(Brush|Icon|DrawingImage|Margin)$")
# English the code itself gives beside a key, for helpers such as Text("key", "English") that fall back to it.
ENGLISH = {}
TEXT_PROPERTIES = ("Content", "Text", "Header", "ToolTip", "Title", "Placeholder", "Label", "Watermark")


def files(top, exts):
    for base, _, names in os.walk(top):
        for name in names:
            if name.endswith(exts):
                yield os.path.join(base, name)


def read(path):
    with open(path, encoding="utf-8-sig", errors="replace") as handle:
        return handle.read()


def balanced(text, start):
    """The text of the parenthesised argument list that opens at text[start] == '('."""
    depth, i, in_str = 0, start, None
    while i < len(text):
        c = text[i]
        if in_str:
            if c == "\\" and in_str == '"':
                i += 2
                continue
            if c == in_str:
                in_str = None
        elif c == '"':
            in_str = '"'
        elif c == "(":
            depth += 1
        elif c == ")":
            depth -= 1
            if depth == 0:
                return text[start + 1:i]
        i += 1
    return text[start + 1:]


def split_args(args):
    parts, depth, cur, in_str = [], 0, "", False
    for i, c in enumerate(args):
        if in_str:
            cur += c
            if c == '"' and args[i - 1] != "\\":
                in_str = False
            continue
        if c == '"':
            in_str = True
        elif c in "([{":
            depth += 1
        elif c in ")]}":
            depth -= 1
        elif c == "," and depth == 0:
            parts.append(cur)
            cur = ""
            continue
        cur += c
    parts.append(cur)
    return parts


def literals(text):
    """The whole string literals of an expression, leaving out pieces joined to others with +."""
    return re.findall(r'(?<![\\$@])(?<!\+\s)(?<!\+)"(' + IDENT + r')"(?!\s*\+)', text)


def is_text_property(prop):
    return any(prop.endswith(p + "Property") or prop == p + "Property" for p in TEXT_PROPERTIES)


def scan():
    strings = {}   # key -> number of format arguments seen (max)
    others = {}    # key -> set of hints
    local = set()
    written = set()

    def add_string(key, arity=0):
        strings[key] = max(strings.get(key, 0), arity)

    def add_other(key, hint):
        others.setdefault(key, set()).add(hint)

    for path in files(SRC, (".xaml", ".cs")):
        text = read(path)
        local.update(re.findall(r'x:Key\s*=\s*["\'](' + IDENT + r')["\']', text))
        # XAML, and XAML written inside C# strings.
        for attr, kind, key in re.findall(r'([A-Za-z.]+)\s*=\s*["\']\{(StaticResource|DynamicResource)\s+(' + IDENT + r')\s*\}', text):
            if kind == "DynamicResource" and attr.split(".")[-1] in TEXT_PROPERTIES and not RESOURCE_SUFFIX.match(key):
                add_string(key)
            else:
                add_other(key, attr.split(".")[-1])
        for kind, key in re.findall(r'\{(StaticResource|DynamicResource)\s+(?:ResourceKey=)?(' + IDENT + r')\s*\}', text):
            if key not in others and key not in strings:
                add_other(key, "")
        for key in re.findall(r'\{l:Localized\s+(' + IDENT + r')\s*\}', text):
            add_string(key)
        if not path.endswith(".cs"):
            continue
        # String lookups.
        for m in re.finditer(r'"(' + IDENT + r')"\s*\.\s*Localized\(\)', text):
            add_string(m.group(1))
        for m in re.finditer(r'(?<![A-Za-z0-9_])(?:Localizer\s*\.\s*)?Localized\s*\(', text):
            args = balanced(text, m.end() - 1)
            first = split_args(args)[0]
            for key in literals(first):
                add_string(key)
        for m in re.finditer(r'SetLocalized(?:Text|Content|Header)\s*\(', text):
            for key in literals(split_args(balanced(text, m.end() - 1))[0]):
                add_string(key)
        for m in re.finditer(r'\b(?:Text|Format|Localize)\(\s*"(' + IDENT + r')",\s*"((?:[^"\\]|\\.)*)"', text):
            add_string(m.group(1), len(set(re.findall(r'\{(\d+)\}', m.group(2)))))
            ENGLISH[m.group(1)] = m.group(2)
        for m in re.finditer(r'TitleResourceKey\s*=\s*"(' + IDENT + r')"', text):
            add_string(m.group(1))
        # A file that localizes keys held in variables (tables of keys, reasons passed on): its literals
        # shaped like keys (Capitalized_words, not ALL_CAPS, not PART_ names) count as string keys.
        if re.search(r'Localized\(\s*(?!")[A-Za-z]|SetLocalized\w+\(\s*(?!")[A-Za-z]|SetResourceReference\([^,]+(Content|Text|Header|ToolTip|Title|Placeholder)Property,\s*(?!")[a-z]', text):
            for key in re.findall(r'"([A-Z][A-Za-z0-9]*(?:_[A-Za-z0-9]+)+)"', text):
                if re.search(r'[a-z]', key) and not key.startswith("PART_") and not re.fullmatch(r'[A-Z]+_[a-z]_[a-z]+', key):
                    add_string(key)
        # Format arity of a localized format string.
        for m in re.finditer(r'[Ff]ormat\s*\(', text):
            parts = split_args(balanced(text, m.end() - 1))
            for index, part in enumerate(parts):
                found = re.search(r'"(' + IDENT + r')"\s*\.\s*Localized\(\)|Localized\(\s*"(' + IDENT + r')"\s*\)', part)
                if found and re.fullmatch(r'\s*(Localizer\s*\.\s*Localized\(\s*"[^"]*"\s*\)|"[^"]*"\s*\.\s*Localized\(\))\s*', part):
                    key = found.group(1) or found.group(2)
                    rest = parts[index + 1:]
                    arity = len(rest)
                    if arity == 1 and re.match(r'\s*new\s*(object)?\s*\[', rest[0]):
                        arity = max(1, rest[0].count(",") + 1)
                    add_string(key, arity)
                    break
        # Other lookups.
        for m in re.finditer(r'(?:TryFindResource|FindResource|ColorUtils\s*\.\s*GetResource)\s*\(', text):
            for key in literals(balanced(text, m.end() - 1)):
                add_other(key, "find")
        for m in re.finditer(r'DynamicResourceExtension\s*\(\s*"(' + IDENT + r')"', text):
            add_other(m.group(1), "dynamic")
        for m in re.finditer(r'SetResourceReference\s*\(', text):
            parts = split_args(balanced(text, m.end() - 1))
            if len(parts) < 2:
                continue
            prop = parts[0].strip().split(".")[-1]
            for key in literals(parts[1]):
                if is_text_property(prop) and not RESOURCE_SUFFIX.match(key):
                    add_string(key)
                else:
                    add_other(key, prop)
        for m in re.finditer(r'(?<![A-Za-z])(?:[A-Za-z]*IconResourceKey|[A-Za-z]*BrushKey|[A-Za-z]*Icon|ThemeForegroundResourceKey|[A-Z][A-Za-z]*ResourceKey)\s*=\s*"(' + IDENT + r')"', text):
            if "TitleResourceKey" not in m.group(0):
                add_other(m.group(1), "const")
        registered = set(re.findall(r'Register(?:Attached)?\(\s*"(' + IDENT + r')"', text))
        for key in re.findall(r'"(' + IDENT + r')"', text):
            if RESOURCE_SUFFIX.match(key) and key not in registered:
                add_other(key, "literal")
        # Keys the code itself writes into the application's resources need no dictionary entry.
        for name in re.findall(r'Resources\[\s*(\w+)\s*\]\s*=[^=]', text):
            for key in re.findall(r'\b' + name + r'\s*=\s*"(' + IDENT + r')"', text):
                written.add(key)
    for key in written:
        others.pop(key, None)
    return strings, others, local


def defined(paths):
    keys = set()
    for path in paths:
        if os.path.exists(path):
            keys.update(re.findall(r'x:Key\s*=\s*"([^"{]+)"', read(path)))
    return keys


def main():
    strings, others, local = scan()
    theme_dir = os.path.join(ROOT, "Theme")
    en_us = defined([os.path.join(theme_dir, "Localization", "en-US.xaml")])
    theme = set()
    for name in ("LightTheme", "DarkTheme", "SilverDarkTheme", "JadeDarkTheme", "PolarisDarkTheme", "SunsetDarkTheme", "SunsetLightTheme"):
        keys = defined([os.path.join(theme_dir, name + ".xaml")] + list(files(os.path.join(theme_dir, "Shared"), (".xaml",))) + list(files(os.path.join(ROOT, "Icons"), (".xaml",))))
        theme = keys if not theme else theme & keys
    theme |= defined([os.path.join(theme_dir, "Brushes", "ThemeBrushes.xaml")])
    if "--list" in sys.argv:
        for key in sorted(strings):
            print("string", key, strings[key])
        for key in sorted(others):
            print("other", key, ",".join(sorted(others[key])))
        return 0
    missing_strings = sorted(k for k in strings if k not in en_us and k not in theme)
    missing_others = sorted(k for k in others if k not in theme and k not in local and k not in en_us)
    for key in missing_strings:
        print("missing string:", key)
    for key in missing_others:
        print("missing resource:", key, ",".join(sorted(others[key])))
    print(f"{len(strings)} string keys, {len(others)} other keys used; {len(missing_strings)} strings and {len(missing_others)} others missing")
    return 1 if missing_strings or missing_others else 0


if __name__ == "__main__":
    sys.exit(main())
