// Counts the work and education entries the application page lists and checks them against the
// résumé history. The payload is { history: { work: [{ title, company }], education: [{ school,
// degree }] }, expected: { work, education } }; the caller (CheckHistoryCoverageAsync) compares
// the counts with expected itself.
(() => {
    const payload = __PAYLOAD__;
    const history = payload.history || {};
    const visible = element => element.getClientRects().length > 0;
    const normalize = value => String(value ?? "").replace(/\s+/g, " ").trim().toLowerCase();
    // An entry's text includes what its fields hold, for entries still shown as forms.
    const content = element => normalize([element.innerText,
        ...[...element.querySelectorAll("input, textarea, select")]
            .map(input => input instanceof HTMLSelectElement ? input.selectedOptions[0]?.text : input.value)].join(" "));
    const headings = [...document.querySelectorAll("h1, h2, h3, h4, h5, h6, legend, [role=heading]")].filter(visible);

    const cover = (pattern, entries, first, second) => {
        const heading = headings.find(element => pattern.test(normalize(element.textContent)));
        if (!heading) return null;
        const section = heading.closest("section, fieldset, [role=group], [role=region]") || heading.parentElement;
        const found = [...section.querySelectorAll("li, [role=listitem], fieldset, article")].filter(visible);
        // Only the outermost items count, so a list inside an entry is not counted as entries.
        const items = found.filter(item => !found.some(other => other !== item && other.contains(item)));
        const left = (entries || []).map(entry => [entry?.[first], entry?.[second]].map(normalize).filter(Boolean));
        let matched = 0;
        for (const item of items) {
            const text = content(item);
            const index = left.findIndex(words => words.length > 0 && words.every(word => text.includes(word)));
            if (index >= 0) { left.splice(index, 1); matched++; }
        }
        // Verified: every listed entry is a distinct résumé entry and every résumé entry is listed.
        return { saved: items.length, verified: matched === items.length && left.length === 0 };
    };

    const work = cover(/\b(work|employment|professional) (experience|history)\b|^experience\b/, history.work, "title", "company");
    const education = cover(/\beducation\b/, history.education, "school", "degree");
    return {
        required: !!(work || education),
        workObserved: !!work,
        educationObserved: !!education,
        work: work || { saved: 0, verified: false },
        education: education || { saved: 0, verified: false }
    };
})()
