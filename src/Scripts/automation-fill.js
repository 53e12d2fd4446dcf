(async () => {
    // Fills the scanned fields ([data-evrovia-field="<id>"]) with the approved answers
    // [{id, value, type?, options?: [{label, value}]}] and resolves to {filled, skipped, nativeChoices}:
    // skipped lists the ids the form did not confirm; nativeChoices asks the app to open a custom
    // list box with a real key press ({id, operation: "open", value}), after which this script is run
    // again for that answer and picks the option from the open list. A run stops once a newer run
    // takes over window.__evroviaScanRun.
    const answers = __ANSWERS__;
    const run = window.__evroviaScanRun;
    const live = () => { if (window.__evroviaScanRun !== run) throw new Error('A newer form fill replaced this one.'); };
    const clean = text => (text || '').replace(/\s+/g, ' ').trim();
    const same = (a, b) => clean(a).toLowerCase() === clean(b).toLowerCase();
    const visible = el => el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
    // What a field shows: an input, select or textarea its value, any other control its text, and a
    // custom control still showing a "Select…"/"Choose…" placeholder nothing.
    const valueOf = el => el.matches('input,select,textarea') ? clean(el.value) : clean(el.textContent).replace(/^(select|choose)\b.*/i, '');
    const textOf = el => {
        const copy = el.cloneNode(true);
        copy.querySelectorAll('input,select,textarea,button,script,style').forEach(node => node.remove());
        return clean(copy.textContent);
    };
    const labelOf = el => clean(
        (el.getAttribute('aria-labelledby') || '').split(/\s+/).map(id => document.getElementById(id)).filter(Boolean).map(textOf).join(' ') ||
        el.getAttribute('aria-label') || [...(el.labels || [])].map(textOf).join(' ') || el.placeholder || el.title);
    const wait = ms => new Promise(resolve => setTimeout(resolve, ms));
    const fire = (el, type) => el.dispatchEvent(new Event(type, { bubbles: true }));
    // The choice whose value or label is the answer, or whose label the answer's own options give
    // for that value.
    const pick = (choices, answer) => {
        const named = (answer.options || []).find(option => option.value === answer.value)?.label;
        return choices.find(c => c.value === answer.value) || choices.find(c => same(c.label, answer.value)) || (named && choices.find(c => same(c.label, named)));
    };

    let filled = 0;
    const skipped = [], nativeChoices = [];
    for (const answer of answers) {
        live();
        const els = [...document.querySelectorAll('[data-evrovia-field="' + CSS.escape(answer.id) + '"]')];
        const el = els[0];
        const value = answer.value ?? '';
        let done = false;
        if (!el || !clean(value) || /^(file|password|hidden)$/.test(el.type)) {
            skipped.push(answer.id);
            continue;
        }
        if (el.matches('select')) {
            const option = pick([...el.options].filter(o => !o.disabled).map(o => ({ el: o, label: o.text, value: o.value })), answer);
            if (option && el.value !== option.value) {
                Object.getOwnPropertyDescriptor(HTMLSelectElement.prototype, 'value').set.call(el, option.value);
                fire(el, 'input');
                fire(el, 'change');
            }
            done = !!option && el.value === option.value;
        } else if (el.type === 'radio' || (el.type === 'checkbox' && els.length > 1)) {
            const choice = pick(els.map(input => ({ el: input, label: labelOf(input) || input.value, value: input.getAttribute('value') ?? labelOf(input) })), answer);
            if (choice && !choice.el.checked) choice.el.click();
            done = !!choice && choice.el.checked;
        } else if (el.type === 'checkbox') {
            const want = /^(yes|true|on|1|checked)$/i.test(clean(value)) || same(value, labelOf(el)) ? true : /^(no|false|off|0|unchecked)$/i.test(clean(value)) ? false : null;
            if (want !== null && el.checked !== want) el.click();
            done = want !== null && el.checked === want;
        } else if (el.matches('[role=combobox],[aria-haspopup=listbox]')) {
            // A custom list box: choose from its options only while they are showing.
            const lists = (el.getAttribute('aria-controls') || el.getAttribute('aria-owns') || '').split(/\s+/).map(id => document.getElementById(id)).filter(Boolean);
            const options = (lists.length ? lists.flatMap(list => [...list.querySelectorAll('[role=option]')]) : [...document.querySelectorAll('[role=option]')]).filter(visible);
            const option = pick(options.map(o => ({ el: o, label: textOf(o), value: textOf(o) })), answer);
            if (option) {
                option.el.click();
                await wait(100);
                live();
                done = option.el.getAttribute('aria-selected') === 'true' || valueOf(el).toLowerCase().includes(clean(option.label).toLowerCase());
            } else {
                nativeChoices.push({ id: answer.id, operation: 'open', value });
            }
        } else {
            const prototype = el.matches('textarea') ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
            el.focus();
            Object.getOwnPropertyDescriptor(prototype, 'value').set.call(el, value);
            fire(el, 'input');
            fire(el, 'change');
            el.blur();
            done = el.value === value;
        }
        if (done) filled++;
        else skipped.push(answer.id);
    }
    return { filled, skipped, nativeChoices };
})()
