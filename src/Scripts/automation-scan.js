(async () => {
    // Lists the labelled application fields of this document as [{id, label, type, required, name,
    // options?, historySection?}]. Each field is marked data-evrovia-field="<id>"; for a radio or
    // checkbox group every input of the group carries the same id. An id already on the element is
    // kept, and ids are unique within a scan. The script is one expression (the promise runner pastes
    // it after "return "), so this comment sits inside it.
    const clean = text => (text || '').replace(/\s+/g, ' ').trim();
    const visible = el => el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
    const shown = el => visible(el) || [...(el.labels || [])].some(visible);
    const textOf = el => {
        const copy = el.cloneNode(true);
        copy.querySelectorAll('input,select,textarea,button,script,style').forEach(node => node.remove());
        return clean(copy.textContent);
    };
    const labelOf = el => clean(
        (el.getAttribute('aria-labelledby') || '').split(/\s+/).map(id => document.getElementById(id)).filter(Boolean).map(textOf).join(' ') ||
        el.getAttribute('aria-label') || [...(el.labels || [])].map(textOf).join(' ') || el.placeholder || el.title);
    // Without a label of its own, a field takes the text just before it (a legend, a group label or
    // a preceding element), looking at most four levels up and never past another field.
    const nearby = els => {
        let box = els.length === 1 ? els[0] : els[0].parentElement;
        while (box && !els.every(el => box.contains(el))) box = box.parentElement;
        for (let node = box, depth = 0; node && node !== document.body && depth < 4; node = node.parentElement, depth++) {
            const legend = node.matches('fieldset') && node.querySelector('legend');
            if (legend) return textOf(legend);
            if (node.matches('[role=radiogroup],[role=group]') && labelOf(node)) return labelOf(node);
            for (let before = node.previousElementSibling; before; before = before.previousElementSibling) {
                if (before.matches('input,select,textarea') || before.querySelector('input,select,textarea')) return '';
                if (textOf(before)) return textOf(before);
            }
        }
        return '';
    };
    const choice = el => ({ label: labelOf(el) || el.value, value: el.getAttribute('value') ?? labelOf(el) });

    const groups = new Map();
    for (const el of document.querySelectorAll('input,select,textarea,[role=combobox],[aria-haspopup=listbox]')) {
        if (el.disabled || (el.matches('input') && /^(hidden|submit|button|reset|image|search)$/.test(el.type)) || el.closest('[role=search]') || el.parentElement?.closest('[role=combobox],[aria-haspopup=listbox]')) continue;
        const key = /^(radio|checkbox)$/.test(el.type) && el.name ? el.type + '\n' + el.name : el;
        groups.set(key, [...(groups.get(key) || []), el]);
    }

    let next = 1;
    for (const el of document.querySelectorAll('[data-evrovia-field]')) {
        const number = /^field-(\d+)$/.exec(el.getAttribute('data-evrovia-field'));
        if (number) next = Math.max(next, Number(number[1]) + 1);
    }
    const used = new Set();
    const headings = [...document.querySelectorAll('h1,h2,h3,h4,h5,h6,legend,[role=heading]')];
    const fields = [];
    for (const els of groups.values()) {
        if (!els.some(shown)) continue;
        const el = els[0];
        const raw = (els.length === 1 && el.type !== 'radio' && labelOf(el)) || nearby(els);
        const label = raw.replace(/\s*\*$/, '');
        if (!label) continue;
        let id = els.map(input => input.getAttribute('data-evrovia-field')).find(value => value && !used.has(value));
        if (!id) id = 'field-' + next++;
        used.add(id);
        els.forEach(input => input.setAttribute('data-evrovia-field', id));
        const type = el.type === 'radio' ? 'radio-group'
            : el.type === 'checkbox' ? (els.length > 1 ? 'checkbox-group' : 'checkbox')
            : el.matches('select') ? 'select'
            : el.matches('textarea') ? 'textarea'
            : el.matches('[role=combobox],[aria-haspopup=listbox]') ? 'combobox'
            : el.type || 'text';
        const field = {
            id, label, type,
            required: els.some(input => input.required || input.getAttribute('aria-required') === 'true') || /\*$/.test(raw),
            name: el.name || '',
        };
        if (el.matches('select')) field.options = [...el.options].filter(option => !option.disabled && option.value !== '').map(option => ({ label: clean(option.text), value: option.value }));
        else if (/^(radio-group|checkbox-group)$/.test(type)) field.options = els.map(choice);
        // A field under a work history or education heading belongs to a history section.
        const heading = headings.filter(node => node.compareDocumentPosition(el) & Node.DOCUMENT_POSITION_FOLLOWING).pop();
        if (heading && /experience|employment|work history|education/i.test(textOf(heading))) field.historySection = textOf(heading);
        fields.push(field);
    }
    return fields;
})()
