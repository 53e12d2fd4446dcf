// One step of committing a choice that automation-fill could not set through the page. The
// payload is { operation, answer: { id, value, ... } } (DispatchStepAsync; AutoPageAsync sends
// only the id, enough for "inspect-options", "blur" and "end-options"). The app answers
// "native-ready" from "inspect-options" with an ArrowDown key, and from "select" with a mouse click
// at x, y; "verify" tells it whether the field now shows the answer.
(() => {
    const payload = __PAYLOAD__;
    const answer = payload.answer || {};
    const field = [...document.querySelectorAll("[data-evrovia-field]")]
        .find(element => element.getAttribute("data-evrovia-field") === answer.id);
    if (!field) return { state: "missing" };
    const native = field instanceof HTMLSelectElement && !field.multiple && field.size <= 1;
    const custom = !native && (field.getAttribute("role") === "combobox" ||
        field.getAttribute("aria-haspopup") === "listbox");
    if (!native && !custom) return { state: "unsupported" };
    const visible = element => element.getClientRects().length > 0;
    const normalize = value => String(value ?? "").replace(/\s+/g, " ").trim().toLowerCase();
    const wanted = normalize(answer.value);
    const same = value => wanted !== "" && normalize(value) === wanted;
    const blur = () => {
        if (document.activeElement && document.activeElement !== document.body) document.activeElement.blur();
    };

    switch (payload.operation) {
        case "inspect-options":
            field.focus();
            return { state: "native-ready" };
        case "select": {
            // A native list opens outside the page, so only a custom list's option can be clicked.
            if (native) return { state: "unsupported" };
            const ids = [field.getAttribute("aria-controls"), field.getAttribute("aria-owns")].join(" ").split(/\s+/);
            const named = ids.filter(Boolean).map(name => document.getElementById(name)).filter(Boolean);
            const list = (named.length ? named : [...document.querySelectorAll("[role=listbox]")]).find(visible);
            const option = list && [...list.querySelectorAll("[role=option]")]
                .find(item => visible(item) && same(item.textContent));
            if (!option) return { state: "closed" };
            option.scrollIntoView({ block: "nearest" });
            const box = option.getBoundingClientRect();
            return { state: "native-ready", x: box.left + box.width / 2, y: box.top + box.height / 2 };
        }
        case "blur":
            blur();
            return { state: "blurred" };
        case "verify": {
            const shown = native
                ? [field.value, field.selectedOptions[0]?.text]
                : [field.value, field.textContent, ...[...field.querySelectorAll("input")].map(input => input.value)];
            return { state: shown.some(same) ? "committed" : "pending" };
        }
        case "end-options":
            if (field.contains(document.activeElement)) blur();
            return { state: "closed" };
    }
    return { state: "unsupported" };
})()
