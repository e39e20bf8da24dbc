// NetMon browser helpers, called from the Blazor components through IJSRuntime as "netmon.<name>".
// Only the functions the components invoke are here.
(function () {
    "use strict";

    const themeKey = "netmon.theme";
    const themes = ["system", "light", "dark"];

    // "light" and "dark" set data-theme on <html>; "system" removes it, so the stylesheet follows
    // the operating system's prefers-color-scheme.
    function setThemeAttribute(theme) {
        const root = document.documentElement;
        if (theme === "light" || theme === "dark") {
            root.setAttribute("data-theme", theme);
        } else {
            root.removeAttribute("data-theme");
        }
    }

    function readTheme() {
        try {
            const stored = window.localStorage.getItem(themeKey);
            return themes.includes(stored) ? stored : "system";
        } catch {
            return "system";
        }
    }

    // Finds the <svg> for an id that names either the svg itself or an element around it.
    function findSvg(id) {
        const element = document.getElementById(id);
        if (!element) return null;
        return element instanceof SVGSVGElement ? element : element.querySelector("svg");
    }

    // The properties copied onto each node of an exported SVG. A standalone SVG has no stylesheet,
    // so colours given as var(--nm-...) or by class would otherwise be lost.
    const svgStyleProperties = [
        "fill", "fill-opacity", "stroke", "stroke-width", "stroke-opacity", "stroke-dasharray",
        "stroke-linecap", "stroke-linejoin", "opacity", "font-family", "font-size", "font-weight",
        "font-style", "text-anchor", "dominant-baseline", "visibility", "display"
    ];

    // A copy of the svg with its computed styles written inline, its size fixed and its namespace set.
    function standaloneSvg(svg) {
        const rect = svg.getBoundingClientRect();
        const copy = svg.cloneNode(true);
        const sources = [svg, ...svg.querySelectorAll("*")];
        const targets = [copy, ...copy.querySelectorAll("*")];
        for (let i = 0; i < sources.length && i < targets.length; i++) {
            const computed = window.getComputedStyle(sources[i]);
            const inline = svgStyleProperties
                .map(name => name + ":" + computed.getPropertyValue(name))
                .join(";");
            targets[i].setAttribute("style", inline + ";" + (targets[i].getAttribute("style") || ""));
        }
        copy.setAttribute("xmlns", "http://www.w3.org/2000/svg");
        copy.setAttribute("xmlns:xlink", "http://www.w3.org/1999/xlink");
        copy.setAttribute("width", String(Math.round(rect.width)));
        copy.setAttribute("height", String(Math.round(rect.height)));
        // A width such as 100% in the page's style would have nothing to be a share of.
        copy.style.width = Math.round(rect.width) + "px";
        copy.style.height = Math.round(rect.height) + "px";
        return { copy, width: rect.width, height: rect.height };
    }

    function clickLink(href, fileName) {
        const link = document.createElement("a");
        link.href = href;
        // An empty download attribute keeps the name the server gives.
        link.setAttribute("download", fileName || "");
        link.rel = "noopener";
        link.style.display = "none";
        document.body.appendChild(link);
        link.click();
        link.remove();
    }

    function downloadBlob(fileName, blob) {
        const url = URL.createObjectURL(blob);
        clickLink(url, fileName);
        setTimeout(() => URL.revokeObjectURL(url), 60000);
    }

    window.netmon = {
        /** The theme saved in this browser: "system", "light" or "dark". */
        storedTheme() {
            return readTheme();
        },

        /** Applies a theme ("system", "light" or "dark") and remembers it in this browser. */
        applyTheme(theme) {
            const value = themes.includes(theme) ? theme : "system";
            try {
                window.localStorage.setItem(themeKey, value);
            } catch {
                // Storage may be off; the theme still applies to this page.
            }
            setThemeAttribute(value);
        },

        /** Saves text as a file: downloadText(fileName, contentType, content). */
        downloadText(fileName, contentType, content) {
            downloadBlob(fileName, new Blob([content ?? ""], { type: contentType || "text/plain" }));
        },

        /** Saves base64 data as a file: downloadBase64(fileName, contentType, base64). */
        downloadBase64(fileName, contentType, base64) {
            const binary = window.atob(base64 || "");
            const bytes = new Uint8Array(binary.length);
            for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
            downloadBlob(fileName, new Blob([bytes], { type: contentType || "application/octet-stream" }));
        },

        /** Downloads from a URL of this site, with the browser's session cookie. */
        downloadUrl(url) {
            clickLink(url, "");
        },

        /** Copies text to the clipboard; true when it was copied. */
        async copyToClipboard(text) {
            const value = text ?? "";
            try {
                if (navigator.clipboard && window.isSecureContext) {
                    await navigator.clipboard.writeText(value);
                    return true;
                }
            } catch {
                // Fall through to the older way.
            }
            const area = document.createElement("textarea");
            area.value = value;
            area.setAttribute("readonly", "");
            area.style.position = "fixed";
            area.style.left = "-9999px";
            document.body.appendChild(area);
            area.select();
            let copied = false;
            try {
                copied = document.execCommand("copy");
            } catch {
                copied = false;
            }
            area.remove();
            return copied;
        },

        /** The size in CSS pixels of the chart's svg (or of the element): { width, height }. */
        elementSize(id) {
            const element = findSvg(id) || document.getElementById(id);
            if (!element) return { width: 0, height: 0 };
            const rect = element.getBoundingClientRect();
            return { width: rect.width, height: rect.height };
        },

        /** The markup of the svg with its styles written inline, or null when there is none. */
        svgMarkup(id) {
            const svg = findSvg(id);
            if (!svg) return null;
            return new XMLSerializer().serializeToString(standaloneSvg(svg).copy);
        },

        /** Prints only the element with this id (the rest of the page is hidden while printing). */
        printElement(id) {
            const element = document.getElementById(id);
            if (!element) return;
            const body = document.body;
            const done = () => {
                body.classList.remove("nm-printing");
                element.classList.remove("nm-print-target");
                window.removeEventListener("afterprint", done);
            };
            body.classList.add("nm-printing");
            element.classList.add("nm-print-target");
            window.addEventListener("afterprint", done);
            window.print();
        },

        /**
         * Draws the svg onto a canvas at scale times its size, over background (a CSS colour, or
         * null for transparent), and returns the PNG as base64 without a data: prefix; null when
         * the browser cannot draw it.
         */
        svgToPngBase64(id, scale, background) {
            const svg = findSvg(id);
            if (!svg) return Promise.resolve(null);
            const { copy, width, height } = standaloneSvg(svg);
            const factor = Number(scale) > 0 ? Number(scale) : 1;
            const canvasWidth = Math.max(1, Math.round(width * factor));
            const canvasHeight = Math.max(1, Math.round(height * factor));
            const markup = new XMLSerializer().serializeToString(copy);
            const source = "data:image/svg+xml;charset=utf-8," + encodeURIComponent(markup);

            return new Promise(resolve => {
                const image = new Image();
                image.onload = () => {
                    try {
                        const canvas = document.createElement("canvas");
                        canvas.width = canvasWidth;
                        canvas.height = canvasHeight;
                        const context = canvas.getContext("2d");
                        if (background) {
                            context.fillStyle = background;
                            context.fillRect(0, 0, canvasWidth, canvasHeight);
                        }
                        context.drawImage(image, 0, 0, canvasWidth, canvasHeight);
                        const url = canvas.toDataURL("image/png");
                        resolve(url.substring(url.indexOf(",") + 1));
                    } catch {
                        resolve(null);
                    }
                };
                image.onerror = () => resolve(null);
                image.src = source;
            });
        },

        /** Moves the keyboard focus to the element with this id. */
        focusElement(id) {
            const element = document.getElementById(id);
            if (element && typeof element.focus === "function") element.focus();
        }
    };

    // The stored theme applies as soon as the page loads, before any component asks for it, and
    // again after each enhanced page change, which resets <html>'s attributes to the server's copy.
    setThemeAttribute(readTheme());
    document.addEventListener("DOMContentLoaded", () =>
        window.Blazor?.addEventListener("enhancedload", () => setThemeAttribute(readTheme())));
})();
