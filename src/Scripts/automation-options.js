// Reads the live options of a choice field that was scanned without any. The caller
// (ReadActualChoiceOptionsAsync) wraps this function as (script)(action, id) and runs it through
// the promise runner: "inspect-options" focuses the field, the app then presses ArrowDown,
// "read-options" lists the options, and after Escape "end-options" undoes what the key changed.
async (action, id) => {
    const field = [...document.querySelectorAll("[data-evrovia-field]")]
        .find(element => element.getAttribute("data-evrovia-field") === id);
    const visible = element => element.getClientRects().length > 0;
    const text = element => (element.textContent || "").replace(/\s+/g, " ").trim();
    const native = field instanceof HTMLSelectElement && !field.multiple && field.size <= 1;
    const custom = !!field && !native && (field.getAttribute("role") === "combobox" ||
        field.getAttribute("aria-haspopup") === "listbox");

    if (action === "inspect-options") {
        if (!native && !custom) return { state: field ? "unsupported" : "missing" };
        // ArrowDown on a closed native list moves its selection, so the choice is kept for
        // "end-options" to put back.
        if (native) field.dataset.evroviaOptionsIndex = String(field.selectedIndex);
        field.focus();
        return { state: "native-ready" };
    }
    if (action === "read-options") {
        if (native) return [...field.options].filter(option => !option.disabled)
            .map(option => ({ label: option.text.trim(), value: option.value }));
        if (!custom) return [];
        // The list the field points to, or else any open list (some lists are added on opening).
        const ids = [field.getAttribute("aria-controls"), field.getAttribute("aria-owns")].join(" ").split(/\s+/);
        const named = ids.filter(Boolean).map(name => document.getElementById(name)).filter(Boolean);
        const list = (named.length ? named : [...document.querySelectorAll("[role=listbox]")]).find(visible);
        if (!list) return [];
        return [...list.querySelectorAll("[role=option]")]
            .filter(option => visible(option) && option.getAttribute("aria-disabled") !== "true")
            .map(option => ({ label: text(option), value: text(option) }));
    }
    if (action === "end-options") {
        if (native && field.dataset.evroviaOptionsIndex !== undefined) {
            const index = Number(field.dataset.evroviaOptionsIndex);
            delete field.dataset.evroviaOptionsIndex;
            if (field.selectedIndex !== index) {
                field.selectedIndex = index;
                field.dispatchEvent(new Event("input", { bubbles: true }));
                field.dispatchEvent(new Event("change", { bubbles: true }));
            }
        }
        if (field && field.contains(document.activeElement)) document.activeElement.blur();
        return { state: "closed" };
    }
    throw new Error("Unknown options action: " + action);
}
