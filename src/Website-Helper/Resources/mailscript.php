<?php
// Sends the fields that Mobirise's contact form (formoid) posts, answering as formoid expects
use PHPMailer\PHPMailer\PHPMailer;
use PHPMailer\PHPMailer\Exception;

require __DIR__ . '/PHPMailer-5.2-stable/autoload.php';

$empfaengerName = "Fenrilin";
$empfaengerEmail = "info@fenrilin.ch";
$senderName = "Fenrilin";
$senderEmail = "info@fenrilin.ch";

header('Content-Type: application/json');

$body = '';
foreach ($_POST as $key => $value)
{
    $body .= htmlspecialchars($key) . ': ' . nl2br(htmlspecialchars(is_array($value) ? implode(', ', $value) : $value)) . "<br>\n";
}

$mail = new PHPMailer(true);
try
{
    $mail->CharSet = 'UTF-8';
    $mail->setFrom($senderEmail, $senderName);
    $mail->addAddress($empfaengerEmail, $empfaengerName);
    if (isset($_POST['email']) && PHPMailer::validateAddress($_POST['email'])) $mail->addReplyTo($_POST['email']);
    $mail->isHTML(true);
    $mail->Subject = 'Kontaktformular ' . $empfaengerName;
    $mail->Body = $body;
    $mail->send();
    echo json_encode(array('message' => 'Vielen Dank, Ihre Nachricht wurde gesendet.'));
}
catch (Exception $e)
{
    echo json_encode(array('error' => $mail->ErrorInfo));
}
