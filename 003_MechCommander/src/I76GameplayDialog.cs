// Gameplay shell dialog ('GAMEPLAY'). §4.7.
public static class I76GameplayDialog
{
    private const int IdCancel = 2;
    private const int IdFixRepairs = 10;

    public static void Open()
    {
        var template = new ShellDialog.Template();
        template.caption = "GAMEPLAY";
        template.x = 93;
        template.y = 90;
        template.width = 240;
        template.height = 60;
        // OK carries id 1 and is the default button; Cancel uses IdCancel's value of 2, so the
        // switch below can match either one.
        template
            .Check(IdFixRepairs, "&Fix the repair queue's overflow (UserRpr_Write)", 10f, 10f, 220f, 12f)
            .Button(1, "OK", 62f, 38f, 50f, 14f, true)
            .Button(2, "&Cancel", 128f, 38f, 50f, 14f, false);
        ShellDialog.Open(template,
            dialog =>
            {
                dialog.SetChecked(IdFixRepairs, I76Settings.FixRepairOverflow);
            },
            (dialog, id) =>
            {
                // OK copies the checkbox into the setting and saves it to PlayerPrefs before
                // closing with 0; Cancel closes with 1 and leaves the setting as it was.
                switch (id)
                {
                    case 1:
                        I76Settings.FixRepairOverflow = dialog.IsChecked(IdFixRepairs);
                        I76Settings.Save();
                        dialog.End(0);
                        return true;
                    case IdCancel:
                        dialog.End(1);
                        return true;
                }
                // Any other id, such as a click on the checkbox, is reported as handled and leaves
                // the dialog open.
                return true;
            }, result => { });
    }
}
