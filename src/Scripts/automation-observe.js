// Describes the application page in this document: its fields, its clickable controls and the
// states the automation checks (form present, final step, blocked, missing answers). Run with plain
// ExecuteScriptAsync, so it returns synchronously. Each reported control carries
// data-evrovia-control="<id>"; an id already on the element is kept, so an unchanged page gives the
// same ids on every observation.
(() => {
    const clean = text => (text || '').replace(/\s+/g, ' ').trim();
    const visible = el => el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
    const shown = el => visible(el) || [...(el.labels || [])].some(visible);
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

    // Fields, as automation-scan finds them: radios and same-name checkboxes count once.
    const groups = new Map();
    for (const el of document.querySelectorAll('input,select,textarea,[role=combobox],[aria-haspopup=listbox]')) {
        if (el.disabled || (el.matches('input') && /^(hidden|submit|button|reset|image|search)$/.test(el.type)) || el.closest('[role=search]') || el.parentElement?.closest('[role=combobox],[aria-haspopup=listbox]')) continue;
        const key = /^(radio|checkbox)$/.test(el.type) && el.name ? el.type + '\n' + el.name : el;
        groups.set(key, [...(groups.get(key) || []), el]);
    }
    const fields = [...groups.values()].filter(els => els.some(shown)).map(els => {
        const el = els[0];
        const raw = (els.length === 1 && el.type !== 'radio' && labelOf(el)) || nearby(els);
        const empty = /^(radio|checkbox)$/.test(el.type) ? !els.some(input => input.checked) : !valueOf(el);
        return {
            label: raw.replace(/\s*\*$/, ''),
            required: els.some(input => input.required || input.getAttribute('aria-required') === 'true') || /\*$/.test(raw),
            empty,
        };
    });

    // Controls the automation may act on, with their roles, labels and risk flags.
    let next = 1;
    for (const el of document.querySelectorAll('[data-evrovia-control]')) {
        const number = /^control-(\d+)$/.exec(el.getAttribute('data-evrovia-control'));
        if (number) next = Math.max(next, Number(number[1]) + 1);
    }
    const used = new Set();
    const controls = [];
    const selector = 'a[href],button,input:not([type=hidden]),select,textarea,[role=button],[role=link],[role=checkbox],[role=radio],[role=combobox],[role=option],[role=tab],[role=menuitem]';
    for (const el of document.querySelectorAll(selector)) {
        if (el.disabled || !shown(el)) continue;
        let id = el.getAttribute('data-evrovia-control');
        if (!id || used.has(id)) {
            id = 'control-' + next++;
            el.setAttribute('data-evrovia-control', id);
        }
        used.add(id);
        const button = el.matches('input') && /^(submit|button|reset|image)$/.test(el.type);
        const type = el.getAttribute('role') || (button ? 'button' : el.matches('a') ? 'link' : el.matches('input') ? el.type : el.tagName.toLowerCase());
        const label = (labelOf(el) || textOf(el) || (button ? el.value : '') || el.querySelector('img[alt]')?.alt || '').slice(0, 200);
        controls.push({
            id, label, type,
            final: /\bsubmit\b|^send (my )?application$/i.test(label),
            forbidden: /\b(sign ?out|log ?out|delete|withdraw|remove|cancel)\b/i.test(label),
            field_id: el.closest('[data-evrovia-field]')?.getAttribute('data-evrovia-field') || undefined,
        });
    }

    const seen = el => { const box = el.getBoundingClientRect(); return box.width > 0 && box.height > 0 && getComputedStyle(el).visibility !== 'hidden'; };
    const challenge = [...document.querySelectorAll('iframe[src*="recaptcha/api2/anchor"]:not([src*="size=invisible"]),iframe[src*="recaptcha/api2/bframe"],iframe[src*="hcaptcha.com"],iframe[src*="challenges.cloudflare.com"]')].some(seen);
    const password = [...document.querySelectorAll('input[type=password]')].some(seen);
    window.__evroviaPageId = window.__evroviaPageId || 'page-' + Math.random().toString(36).slice(2);
    return {
        id: window.__evroviaPageId,
        url: location.href,
        fieldCount: fields.length,
        hasForm: fields.length > 0,
        unlabeledRequired: fields.some(field => field.required && !field.label),
        missing: fields.filter(field => field.required && field.empty).map(field => field.label),
        validationError: [...document.querySelectorAll('[aria-invalid=true]')].some(visible),
        final: controls.some(control => control.final),
        blocked: challenge ? 'Complete the verification challenge on the employer’s page, then retry.'
            : password ? 'Sign in on the employer’s page, then retry.' : '',
        text: (document.body?.innerText || '').slice(0, 10000),
        controls,
    };
})()
