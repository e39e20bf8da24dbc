// The in-browser SSH terminal of the DeviceTerminal page, on xterm.js (lib/xterm/xterm.js and
// lib/xterm/addon-fit.js, loaded before this file). Called through IJSRuntime as
// "netmonTerminal.<name>"; keystrokes and size changes go back to the page's [JSInvokable]
// OnTerminalInput(string) and OnTerminalResized(int, int).
(function () {
    "use strict";

    const prefsKey = "netmon.terminal";
    const minFontSize = 10;
    const maxFontSize = 24;
    const defaults = { theme: "dark", fontSize: 14, scrollback: 5000 };

    // The colour schemes the page offers (DeviceTerminal.Themes).
    const themes = {
        "dark": { background: "#1e1e1e", foreground: "#d4d4d4", cursor: "#d4d4d4", selectionBackground: "#264f78" },
        "light": {
            background: "#ffffff", foreground: "#1f2328", cursor: "#1f2328", cursorAccent: "#ffffff",
            selectionBackground: "#b6d6fd", black: "#1f2328", white: "#6e7781", brightWhite: "#8c959f"
        },
        "solarized-dark": {
            background: "#002b36", foreground: "#839496", cursor: "#93a1a1", selectionBackground: "#073642",
            black: "#073642", red: "#dc322f", green: "#859900", yellow: "#b58900", blue: "#268bd2",
            magenta: "#d33682", cyan: "#2aa198", white: "#eee8d5", brightBlack: "#586e75",
            brightRed: "#cb4b16", brightGreen: "#586e75", brightYellow: "#657b83", brightBlue: "#839496",
            brightMagenta: "#6c71c4", brightCyan: "#93a1a1", brightWhite: "#fdf6e3"
        },
        "solarized-light": {
            background: "#fdf6e3", foreground: "#657b83", cursor: "#586e75", cursorAccent: "#fdf6e3",
            selectionBackground: "#eee8d5", black: "#073642", red: "#dc322f", green: "#859900",
            yellow: "#b58900", blue: "#268bd2", magenta: "#d33682", cyan: "#2aa198", white: "#eee8d5",
            brightBlack: "#002b36", brightRed: "#cb4b16", brightGreen: "#586e75", brightYellow: "#657b83",
            brightBlue: "#839496", brightMagenta: "#6c71c4", brightCyan: "#93a1a1", brightWhite: "#fdf6e3"
        },
        "green": { background: "#000000", foreground: "#33ff66", cursor: "#33ff66", selectionBackground: "#1a5c2a" },
        "amber": { background: "#000000", foreground: "#ffb000", cursor: "#ffb000", selectionBackground: "#5c4100" },
        "contrast": {
            background: "#000000", foreground: "#ffffff", cursor: "#ffffff", selectionBackground: "#ffffff",
            selectionForeground: "#000000"
        }
    };

    const terminals = new Map();
    let nextId = 1;

    function readPrefs() {
        let stored = {};
        try {
            stored = JSON.parse(window.localStorage.getItem(prefsKey) || "{}") || {};
        } catch {
            stored = {};
        }
        return {
            theme: Object.prototype.hasOwnProperty.call(themes, stored.theme) ? stored.theme : defaults.theme,
            fontSize: clampFontSize(stored.fontSize),
            scrollback: positiveInt(stored.scrollback) || defaults.scrollback
        };
    }

    function savePrefs(prefs) {
        try {
            window.localStorage.setItem(prefsKey, JSON.stringify(prefs));
        } catch {
            // Storage may be off; the choice then lasts for this page only.
        }
    }

    function clampFontSize(value) {
        const size = positiveInt(value) || defaults.fontSize;
        return Math.min(maxFontSize, Math.max(minFontSize, size));
    }

    function positiveInt(value) {
        const number = parseInt(value, 10);
        return Number.isFinite(number) && number > 0 ? number : 0;
    }

    function get(id) {
        const entry = terminals.get(Number(id));
        if (!entry) throw new Error("There is no terminal " + id + " on this page.");
        return entry;
    }

    function fit(entry) {
        try {
            if (entry.host.clientWidth > 0 && entry.host.clientHeight > 0) entry.fit.fit();
        } catch {
            // A host that is hidden has no size to fit; the terminal keeps its last one.
        }
    }

    function describe(id, entry) {
        return { id: id, cols: entry.term.cols, rows: entry.term.rows, prefs: { ...entry.prefs } };
    }

    function apply(entry, prefs) {
        entry.prefs = prefs;
        savePrefs(prefs);
        entry.term.options.theme = themes[prefs.theme];
        entry.term.options.scrollback = prefs.scrollback;
        if (entry.term.options.fontSize !== prefs.fontSize) {
            entry.term.options.fontSize = prefs.fontSize;
            fit(entry);
        }
        return { ...prefs };
    }

    window.netmonTerminal = {
        /**
         * Opens a terminal in the element with this id. dotNet receives OnTerminalInput(data) and
         * OnTerminalResized(cols, rows). Returns { id, cols, rows, prefs }.
         */
        open(elementId, dotNet) {
            const host = document.getElementById(elementId);
            if (!host) throw new Error("The terminal area " + elementId + " is not on the page.");
            if (typeof window.Terminal !== "function" || !window.FitAddon) {
                throw new Error("xterm.js is not loaded (lib/xterm).");
            }

            const prefs = readPrefs();
            const term = new window.Terminal({
                cursorBlink: true,
                fontFamily: "ui-monospace, SFMono-Regular, Menlo, Consolas, 'DejaVu Sans Mono', monospace",
                fontSize: prefs.fontSize,
                scrollback: prefs.scrollback,
                theme: themes[prefs.theme]
            });
            const fitAddon = new window.FitAddon.FitAddon();
            term.loadAddon(fitAddon);
            host.replaceChildren();
            term.open(host);

            const id = nextId++;
            const entry = { term, fit: fitAddon, host, prefs, disposables: [], observer: null };
            terminals.set(id, entry);
            fit(entry);

            // Registered after the first fit, so the size open returns is not also sent as a resize.
            const call = (method, ...args) => dotNet.invokeMethodAsync(method, ...args).catch(() => { });
            entry.disposables.push(term.onData(data => call("OnTerminalInput", data)));
            entry.disposables.push(term.onResize(size => call("OnTerminalResized", size.cols, size.rows)));

            if (typeof ResizeObserver === "function") {
                entry.observer = new ResizeObserver(() => fit(entry));
                entry.observer.observe(host);
            }

            return describe(id, entry);
        },

        /** The terminal's current size after fitting it to its area: { id, cols, rows, prefs }, or null. */
        size(id) {
            const entry = terminals.get(Number(id));
            if (!entry) return null;
            fit(entry);
            return describe(Number(id), entry);
        },

        /** Writes text (with its escape sequences) to the screen. */
        write(id, text) {
            get(id).term.write(text ?? "");
        },

        focus(id) {
            get(id).term.focus();
        },

        /** Scrolls the history: "top", "pageUp", "pageDown" or "bottom". Nothing is sent to the device. */
        scroll(id, how) {
            const term = get(id).term;
            switch (how) {
                case "top": term.scrollToTop(); break;
                case "pageUp": term.scrollPages(-1); break;
                case "pageDown": term.scrollPages(1); break;
                default: term.scrollToBottom(); break;
            }
        },

        /** Closes the terminal and forgets it. */
        dispose(id) {
            const entry = terminals.get(Number(id));
            if (!entry) return;
            terminals.delete(Number(id));
            if (entry.observer) entry.observer.disconnect();
            entry.disposables.forEach(d => d.dispose());
            entry.term.dispose();
        },

        /** Changes the colour scheme; returns the prefs now in effect. */
        setTheme(id, theme) {
            const entry = get(id);
            const chosen = Object.prototype.hasOwnProperty.call(themes, theme) ? theme : entry.prefs.theme;
            return apply(entry, { ...entry.prefs, theme: chosen });
        },

        /** Changes how many lines of history are kept; returns the prefs now in effect. */
        setScrollback(id, lines) {
            const entry = get(id);
            return apply(entry, { ...entry.prefs, scrollback: positiveInt(lines) || entry.prefs.scrollback });
        },

        /** Makes the text delta points larger (or smaller), within 10 to 24; returns the prefs now in effect. */
        changeFontSize(id, delta) {
            const entry = get(id);
            const size = Math.min(maxFontSize, Math.max(minFontSize, entry.prefs.fontSize + (Number(delta) || 0)));
            return apply(entry, { ...entry.prefs, fontSize: size });
        }
    };
})();
